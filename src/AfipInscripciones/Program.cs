/*
 * Runs an endless batch job that takes pending records from SQL Server, looks up each CUIT over
 * HTTP and writes the result back. Main reads its settings, opens two connections to the same
 * database, streams rows from AFIP_GET_BATCH_NOCTURNO_ID on one and sends updates on the other.
 * For each row it calls the PadronURL service, pulls three ten-character fields out of the reply
 * and stores them with AFIP_UPD_BATCH_CONTROL. It then flags the row through
 * AFIP_UPD_BATCH_NOCTURNO with 0 on success or 1 otherwise. An outer loop catches anything that
 * escapes and starts the work again.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.IO;
using System.Xml.Schema;

using System.Security.Cryptography.X509Certificates;
using System.Threading;

using System.Net.Security;
using System.Net;

namespace AfipInscripciones
{
    class Program
    {
        public string fechaNacimiento
        { get; set; }

        /// <summary>
        /// Turns single quotes, commas and semicolons into spaces and slashes into hyphens, and
        /// strips backslashes, double quotes and question marks.
        /// </summary>
        private static string LimpiaStrings(string strAlimpiar)
        {
            string strParaNdoc = "";

            strParaNdoc = strAlimpiar.Replace(@"'", " ");
            strParaNdoc = strParaNdoc.Replace(@",", " ");
            strParaNdoc = strParaNdoc.Replace(@";", " ");
            strParaNdoc = strParaNdoc.Replace(@"'", " ");
            strParaNdoc = strParaNdoc.Replace(@"/", "-");
            // Each double quote first gains a backslash, then the next steps remove both
            // characters, so a"b becomes ab.
            strParaNdoc = strParaNdoc.Replace("\"", "\\\"");
            strParaNdoc = strParaNdoc.Replace("\\", "");
            strParaNdoc = strParaNdoc.Replace("\\", "");
            strParaNdoc = strParaNdoc.Replace("\"", "");
            strParaNdoc = strParaNdoc.Replace("\"", "");
            strParaNdoc = strParaNdoc.Replace("?", "");
            return strParaNdoc;
        }



        static void Main(string[] args)
        {
            // ciclo counts passes of the outer loop, so it rises only after an exception escapes
            // the inner loop. reg counts the rows read in the current batch.
            int ciclo = 0;
            int reg = 0;
            while (true)
            {
                ciclo++;
                try
                {
                    // Each pass handles one batch. It rereads the settings and opens fresh
                    // connections, which the using declarations dispose at the end of the pass.
                    while (true)
                    {
                        System.Console.WriteLine("INICIO ");
                        // A missing value converts to 0, while non-numeric text throws and sends
                        // control to the outer catch.
                        int vdo3_Instance = Convert.ToInt16(System.Configuration.ConfigurationSettings.AppSettings.Get("VDO3_Instance"));
                        string vdo3_LogFilePath = (System.Configuration.ConfigurationSettings.AppSettings.Get("LogFilePath"));
                        string vdo3_SourcePath = (System.Configuration.ConfigurationSettings.AppSettings.Get("DBFSourcePath"));
                        string vdo3_DSN = (System.Configuration.ConfigurationSettings.AppSettings.Get("VDO3_DSN"));
                        string vdo3_SkipIt = (System.Configuration.ConfigurationSettings.AppSettings.Get("VDO3_SkipIt"));
                        string vdo3_AFIPSourcePath = (System.Configuration.ConfigurationSettings.AppSettings.Get("AFIPSourcePath"));
                        string vdo3_AMXLogFilePath = (System.Configuration.ConfigurationSettings.AppSettings.Get("AMXLogFilePath"));
                        string vdo3_AMXSourcePath = (System.Configuration.ConfigurationSettings.AppSettings.Get("AMXSourcePath"));
                        string vdo3_AMXTargetCSVPath = (System.Configuration.ConfigurationSettings.AppSettings.Get("AMXTargetCSVPath"));
                        string vdo3_AMXTargetFolderPath = (System.Configuration.ConfigurationSettings.AppSettings.Get("AMXTargetFolderPath"));
                        string vdo3_ProcessFrom = (System.Configuration.ConfigurationSettings.AppSettings.Get("VDO3_ProcessFrom"));
                        string vdo3_ProcessTo = (System.Configuration.ConfigurationSettings.AppSettings.Get("VDO3_ProcessTo"));
                        string vdo3_AFIPSoloAltas = (System.Configuration.ConfigurationSettings.AppSettings.Get("AFIPSoloAltas"));
                        string vdo3_IDTaken = (System.Configuration.ConfigurationSettings.AppSettings.Get("IDTaken"));

                        string cuit = "";
                        int idreg = 0;

                        SqlDataReader dr_ALTAS_BASE = null;
                        SqlDataReader dr = null;


                        using SqlConnection sqlConnectionConsulta = new SqlConnection(vdo3_DSN);
                        using SqlConnection sqlConnectionInform = new SqlConnection(vdo3_DSN);
                        // Two connections are needed because the batch reader keeps
                        // sqlConnectionConsulta busy while it is open, so the per-row updates run
                        // on sqlConnectionInform.
                        sqlConnectionConsulta.Open();
                        sqlConnectionInform.Open();


                        SqlCommand sqlCommand_ALTAS = null;

                        sqlCommand_ALTAS = new SqlCommand("AFIP_GET_BATCH_NOCTURNO_ID");
                        sqlCommand_ALTAS.Connection = sqlConnectionConsulta;
                        sqlCommand_ALTAS.CommandType = CommandType.StoredProcedure;
                        sqlCommand_ALTAS.Parameters.Add(new SqlParameter("@pIDTaken", vdo3_IDTaken));

                        // Reset so that the log counts rows from 1 within each batch.
                        reg = 0;
                        dr_ALTAS_BASE = sqlCommand_ALTAS.ExecuteReader();
                        while (dr_ALTAS_BASE.Read())
                        {
                            reg++;
                            cuit = dr_ALTAS_BASE["cuit"].ToString();
                            // A value that does not parse throws here, outside the per-row try.
                            // That abandons the batch and restarts through the outer catch.
                            idreg = Convert.ToInt32(dr_ALTAS_BASE["idreg"].ToString());
                            

                            try {
                                // The CUIT is appended straight onto the configured URL, so
                                // PadronURL must end where the identifier belongs.
                                WebRequest request = WebRequest.Create(System.Configuration.ConfigurationSettings.AppSettings.Get("PadronURL") + cuit);
                                WebResponse response = request.GetResponse();
                                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                                Stream dataStream = response.GetResponseStream();
                                StreamReader reader = new StreamReader(dataStream);
                                string responseFromServer = reader.ReadToEnd();
                                Console.WriteLine("Ciclo: " + ciclo.ToString() + " "+ "Registro: " + reg.ToString() + " -- " + responseFromServer);
                                reader.Close();
                                response.Close();
                                // An empty body, or one containing FAILURE in any letter case,
                                // counts as a failed lookup and only sets the error flag to 1.
                                if (responseFromServer != ""&& !responseFromServer.ToUpper().Contains("FAILURE"))
                                {
                                    // Each offset is the key's length plus 5. "fechaNacimiento"
                                    // has 15 characters, so the offset is 20. A missing key gives
                                    // IndexOf -1 and a position of 19, and the check below turns
                                    // that into an empty string. If fewer than 10 characters
                                    // follow, Substring throws and the catch flags the row.
                                    int posFnac = responseFromServer.IndexOf("fechaNacimiento") + 20;
                                    string fechanac = posFnac < 20 ? "" : responseFromServer.Substring(posFnac, 10);
                                    // Same pattern: "fechaFallecimiento" has 18 characters, so the
                                    // offset is 23 and -1 gives 22.
                                    int posFdef = responseFromServer.IndexOf("fechaFallecimiento") + 23;
                                    string fechadef = posFdef < 23 ? "" : responseFromServer.Substring(posFdef, 10);
                                    // Same pattern: "claveInactivaAsociada" has 21 characters, so
                                    // the offset is 26.
                                    int posClave = responseFromServer.IndexOf("claveInactivaAsociada") + 26;
                                    string claveInactasoc = posClave < 26 ? "" : responseFromServer.Substring(posClave, 10);
                                    

                                    SqlCommand sqlCommand_controlupd = null;
                                    sqlCommand_controlupd = new SqlCommand("AFIP_UPD_BATCH_CONTROL");
                                    sqlCommand_controlupd.Connection = sqlConnectionInform;
                                    sqlCommand_controlupd.CommandType = CommandType.StoredProcedure;
                                    sqlCommand_controlupd.Parameters.Add(new SqlParameter("@cuit", cuit));
                                    sqlCommand_controlupd.Parameters.Add(new SqlParameter("@fechanac", fechanac));
                                    sqlCommand_controlupd.Parameters.Add(new SqlParameter("@fechadef", fechadef));
                                    sqlCommand_controlupd.Parameters.Add(new SqlParameter("@claveasoc", claveInactasoc));
                                    // The full response text is stored alongside the three
                                    // extracted fields.
                                    sqlCommand_controlupd.Parameters.Add(new SqlParameter("@texto", responseFromServer));
                                    // Each reader is closed right away so that sqlConnectionInform
                                    // is free for the next command.
                                    dr = sqlCommand_controlupd.ExecuteReader();
                                    dr.Close();
                                    sqlCommand_controlupd = null;



                                    SqlCommand sqlCommand_UPD2 = null;
                                    sqlCommand_UPD2 = new SqlCommand("AFIP_UPD_BATCH_NOCTURNO");
                                    sqlCommand_UPD2.Connection = sqlConnectionInform;
                                    sqlCommand_UPD2.CommandType = CommandType.StoredProcedure;
                                    sqlCommand_UPD2.Parameters.Add(new SqlParameter("@idreg", idreg));
                                    // Flag 0 marks the row as processed successfully, and the data
                                    // update just above runs before it.
                                    sqlCommand_UPD2.Parameters.Add(new SqlParameter("@ierror", "0"));

                                    dr = sqlCommand_UPD2.ExecuteReader();
                                    dr.Close();
                                    sqlCommand_UPD2 = null;
                                }
                                else
                                {
                                    SqlCommand sqlCommand_UPD2 = null;
                                    sqlCommand_UPD2 = new SqlCommand("AFIP_UPD_BATCH_NOCTURNO");
                                    sqlCommand_UPD2.Connection = sqlConnectionInform;
                                    sqlCommand_UPD2.CommandType = CommandType.StoredProcedure;
                                    sqlCommand_UPD2.Parameters.Add(new SqlParameter("@idreg", idreg));
                                    // Flag 1 records a rejected lookup, and no data fields are
                                    // written.
                                    sqlCommand_UPD2.Parameters.Add(new SqlParameter("@ierror", "1"));

                                    dr = sqlCommand_UPD2.ExecuteReader();
                                    dr.Close();
                                    sqlCommand_UPD2 = null;
                                }
                                // Waits one second after each record, which spaces the HTTP
                                // lookups.
                                Thread.Sleep(1000);

                            }
                            catch (Exception exp)
                            {
                                // Any failure in the lookup, parsing or updates for this row lands
                                // here. The row is flagged 1 and the batch moves on. If this
                                // update itself throws, the outer catch restarts the whole pass.
                                Console.WriteLine(exp.Message);
                                SqlCommand sqlCommand_UPD2 = null;
                                sqlCommand_UPD2 = new SqlCommand("AFIP_UPD_BATCH_NOCTURNO");
                                sqlCommand_UPD2.Connection = sqlConnectionInform;
                                sqlCommand_UPD2.CommandType = CommandType.StoredProcedure;
                                sqlCommand_UPD2.Parameters.Add(new SqlParameter("@idreg", idreg));
                                sqlCommand_UPD2.Parameters.Add(new SqlParameter("@ierror", "1"));

                                dr = sqlCommand_UPD2.ExecuteReader();
                                dr.Close();
                                sqlCommand_UPD2 = null;
                                Thread.Sleep(1000);


                            }
                        }
                        // The batch reader is closed only after every row has been handled,
                        // because sqlConnectionConsulta stays busy until then.
                        dr_ALTAS_BASE.Close();
                       

                        sqlCommand_ALTAS.Dispose();
                        sqlCommand_ALTAS = null;
                        

                        Random rnd = new Random();

                        // Appends a random fraction in [0, 1) to the end-of-batch marker before
                        // the next pass begins.
                        System.Console.WriteLine("FIN " + System.Convert.ToString(rnd.NextDouble()));
                    }
                }
                catch (Exception exp)
                {
                    // The message is logged and the outer while starts a new cycle, so the job
                    // keeps running after a database or configuration error.
                    Console.WriteLine(exp.Message);
                }
            }
        }
    }
}
