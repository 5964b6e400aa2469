/*
 * Reads a list of documents from a SQL Server stored procedure, fetches each one's PDF over HTTP,
 * extracts eleven-digit number patterns from its text with iTextSharp and reports them through a
 * second stored procedure. For each row, Main asks a lookup URL for the PDF's real location,
 * downloads the file, passes it to ReadPdfFile and sends the comma list it returns. A "SIN
 * ARCHIVO" answer instead sends the fixed list "88,0". ReadPdfFile builds its result in the shared
 * static lstCuit, and logging goes through AddInfo using the static LogPath loaded from settings.
 * MainMerge concatenates two PDFs with LocalPDFMergeFiles and uses the static iError to decide
 * whether to run its cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Data;
using System.Data.SqlClient;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
namespace BrataNor
{
    class Program
    {
        /// <summary>
        /// Shared status code where 0 means no failure so far. The merge path sets distinct nonzero
        /// values (99, 77, 66, 9, 55) at failing steps, and MainMerge deletes its second input only
        /// while this is still 0.
        /// </summary>
        static public int iError = 0;
        /// <summary>
        /// Set from settings at the start of Main and MainMerge, and used as the path for AddInfo
        /// log calls.
        /// </summary>
        static public string LogPath = "";
        /// <summary>
        /// Comma-separated result of ReadPdfFile. It is reset to "0" on each call, so a PDF with no
        /// matches yields just "0".
        /// </summary>
        static public string lstCuit = "0";

        /// <summary>
        /// Copies every page of each source, in array order, into one new PDF at destinationFile
        /// using PdfCopy. The output document and writer are created once, on the first pass of the
        /// loop, and are closed after all sources are processed.
        /// </summary>
        public static void LocalPDFMergeFiles(string destinationFile, string[] sourceFiles)
        {
            try {
                int f = 0;
                string outFile = destinationFile;
                Document document = null;
                PdfCopy writer = null;

                while (f < sourceFiles.Length)
                {
                    try {
                        PdfReader reader = new PdfReader(sourceFiles[f]);
                        // Static iTextSharp switch, so it applies to every PdfReader in the
                        // process and lets readers open PDFs that carry owner-password
                        // restrictions.
                        PdfReader.unethicalreading = true;
                        int n = reader.NumberOfPages;
                        // The output document takes its page size, with rotation, from page 1 of
                        // the first source.
                        if (f == 0) { 
                            // step 2: we create a writer that listens to the document
                            // step 3: we open the document
                            // step 4: we add content
                            document = new iTextSharp.text.Document(reader.GetPageSizeWithRotation(1));
                            writer = new iTextSharp.text.pdf.PdfCopy(document, new FileStream(outFile, FileMode.Create, FileAccess.Write));
                            document.Open();
                        }
                        PdfImportedPage page;
                        int i = 0;
                        while (i < n)
                        {
                            // i is incremented before use because iTextSharp pages are numbered
                            // from 1, so the loop imports pages 1 through n.
                            i++;
                            page = writer.GetImportedPage(reader, i);
                            writer.AddPage(page);
                        }
                        // Advancing both here and in the catch keeps the loop moving past a source
                        // that fails to open or copy. One bad file sets iError to 99, but the
                        // remaining files are still merged.
                        f++;
                        reader.Close();
                        reader.Dispose();
                        reader = null;
                    }
                    catch (Exception exc) {
                        iError = 99;
                        f++;
                    }
                }
                // Closing the document finishes the output. With sources of 3 and 2 pages, the
                // file ends with 5 pages in source order.
                document.Close();
                document.Dispose();
                document =null;
                writer.Close();
                writer.Dispose();
                writer = null;
            }
            catch (System.Exception exc){
                System.Console.WriteLine("Error Interno: "+exc.Message);
                iError = 99;
                AddInfo("Error en PDF Merge -- ERROR: "+ iError.ToString() ,LogPath);
            }
        }


        /// <summary>
        /// Extracts the text of every page and collects, without repeats, eleven-digit numbers that
        /// start with 2 or 3 and have 0, 3, 4 or 7 as the second digit, whether written together or
        /// split by hyphens and spaces. The list is also appended to fileName plus ".log2". A
        /// missing file still writes that log and returns "0".
        /// </summary>
        public static string ReadPdfFile(string fileName)
        {
            lstCuit = "0";
            StringBuilder text = new StringBuilder();
            if (File.Exists(fileName))
            {
                PdfReader pdfReader = new PdfReader(fileName);
                
                PdfReader.unethicalreading = true;
                string currentText = "";
                ITextExtractionStrategy its = new SimpleTextExtractionStrategy();
                try { 
                     for (int page = 1; page <= pdfReader.NumberOfPages; page++){
                        Console.WriteLine("Procesando "+fileName+" página "+page.ToString()+" de un total de "+ pdfReader.NumberOfPages.ToString());

                            // Resuelve CUITS pegados
                            try {
                                currentText = PdfTextExtractor.GetTextFromPage(pdfReader, page, its);
                                // Keeps only digits, spaces, hyphens and line breaks, so
                                // surrounding letters and punctuation drop out. For example,
                                // "Nro:20123456789." becomes "20123456789".
                                string textocuit = Regex.Replace(currentText, "[^0-9 \\-\\r\\n]", "");
                                // First pass: the eleven digits written together, with no
                                // separator.
                                foreach (Match m in Regex.Matches(textocuit, "[2-3][0347][0-9]{9}"))
                                {
                                    // m.Value holds only digits, so it matches as a plain
                                    // substring. Because every entry is eleven digits between
                                    // commas, a hit can only mean the same number is already
                                    // listed.
                                    Match match = Regex.Match(lstCuit, m.Value);
                                    if (!match.Success)
                                    {
                                        lstCuit = lstCuit + "," + m.Value;
                                    }
                                }

                                 textocuit = Regex.Replace(currentText, "[^0-9 \\-\\r\\n]", "");

                                // Second pass allows one optional hyphen, with spaces around it,
                                // after the second and after the tenth digit. For example, "20 -
                                // 12345678 - 9" is stripped to "20123456789". A number already
                                // found by the first pass is skipped by the check below.
                                foreach (Match m in Regex.Matches(textocuit, "[2-3][0347] *\\-{0,1} *[0-9]{8} *\\-{0,1} *[0-9]{1}"))
                                {
                                    string textcuit1 = m.Value.Replace("-", "");
                                    textcuit1 = textcuit1.Replace(" ", "");
                                    Match match = Regex.Match(lstCuit,textcuit1);
                                    if (!match.Success)
                                    {
                                        lstCuit = lstCuit + "," + textcuit1;
                                    }
                                }
                            // Only pages whose extraction succeeds reach text. A failing page is
                            // reported on the console and the loop continues with the next page.
                            text.Append(currentText);
                            currentText = "";
                        }
                        catch
                        {
                            Console.WriteLine("Error catch interior de ReadPDFFile 172");
                        }
                    }
                }
                catch
                {
                    Console.WriteLine("Error catch exterior de ReadPDFFile 178");
                }
                pdfReader.Close();
            }
            AddInfo(lstCuit, fileName + ".log2");
            return lstCuit;
        }
        /// <summary>
        /// Writes Texto with no trailing newline and replaces any earlier content, because of
        /// FileMode.Create.
        /// </summary>
        public static void AddInfoLog(String Texto,string FileName)
        {
            FileStream oFileStream = new FileStream(FileName, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            System.IO.StreamWriter oStreamWriter = new System.IO.StreamWriter(oFileStream);
            oStreamWriter.Write( Texto );
            oStreamWriter.Flush();
            oStreamWriter.Close();
        }
        /// <summary>
        /// Appends Texto as one line, creating the file if needed. FileShare.ReadWrite lets other
        /// handles keep the file open meanwhile.
        /// </summary>
        public static void AddInfo(String Texto, string FileName)
        {
            FileStream oFileStream = new FileStream(FileName, System.IO.FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            System.IO.StreamWriter oStreamWriter = new System.IO.StreamWriter(oFileStream);
            oStreamWriter.WriteLine(Texto);
            oStreamWriter.Flush();
            oStreamWriter.Close();
        }

        /// <summary>
        /// Entry point that processes each row returned by imperium_pdf_extract_cuit, one document
        /// at a time.
        /// </summary>
        static void Main()
        {
             // --- PARAMETROS
            int iVDO3_Instance = System.Convert.ToInt16(ConfigurationSettings.AppSettings.Get("VDO3_Instance"));
            string sLogFilePath = ConfigurationSettings.AppSettings.Get("LogFilePath");
            string DBFSourcePath = ConfigurationSettings.AppSettings.Get("DBFSourcePath");
            string VDO3_DSN = ConfigurationSettings.AppSettings.Get("VDO3_DSN");

      
            string VDO3_SkipIt = ConfigurationSettings.AppSettings.Get("VDO3_SkipIt");

        string AFIPFilePath = ConfigurationSettings.AppSettings.Get("AFIPSourcePath");
            string AMXLogFilePath = ConfigurationSettings.AppSettings.Get("AMXLogFilePath");
            string AMXSourcePath = ConfigurationSettings.AppSettings.Get("AMXSourcePath");
            string AMXTargetCSVPath = ConfigurationSettings.AppSettings.Get("AMXTargetCSVPath");
            string AMXTargetFolderPath = ConfigurationSettings.AppSettings.Get("AMXTargetFolderPath");
            string VDO3_ProcessFrom = ConfigurationSettings.AppSettings.Get("VDO3_ProcessFrom");
            string VDO3_ProcessTo = ConfigurationSettings.AppSettings.Get("VDO3_ProcessTo");
            string AFIPSoloAltas = ConfigurationSettings.AppSettings.Get("AFIPSoloAltas");
        
        // OBTENGO EL URL REAL CON LOS TOKENIZADORESZ
            string fileprevio = "";
            long GEDO = 0;
            string myurlprevia;
        	AppSettingsReader settingsReader = new AppSettingsReader();
            LogPath = settingsReader.GetValue("LogFilePath", typeof(string)).ToString();
            // OPEN AND CONNECT
            SqlDataReader rdr = null;
            SqlDataReader rdr2 = null;
            SqlConnection conn = null;
            SqlConnection conn2 = null;
            
            conn = new SqlConnection(VDO3_DSN);
            // Second connection: conn stays busy with the open reader rdr for the whole loop, so
            // the Imperium_pdf_read calls run on conn2.
            conn2 = new SqlConnection(VDO3_DSN);

            // Open the connection and execute the reader.
            conn.Open();
            conn2.Open();


            SqlCommand command = null;
            command = new SqlCommand("imperium_pdf_extract_cuit");
            command.Connection = conn;
            command.CommandType = CommandType.StoredProcedure;
            rdr = command.ExecuteReader();
            WebRequest req;
            while ((rdr.Read()))
            {
                fileprevio = rdr["path_previo"].ToString();
                // doc_id must parse as a 64-bit integer, or Convert throws and Main stops.
                GEDO = System.Convert.ToInt64(rdr["doc_id"].ToString());
                
                // Lookup URL. For example, doc_id 1234 and path_previo "a/b" give URL_PDF +
                // "?variable1=1234&variable2=a/b".
                myurlprevia = ConfigurationSettings.AppSettings.Get("URL_PDF") + "?variable1=" + GEDO.ToString() + "&variable2=" + fileprevio;
                string mytext = "";
                req = WebRequest.Create(myurlprevia);
                // Any failure of the lookup leaves mytext empty, so neither branch below runs for
                // this row.
                try
                {
                    WebResponse resp = req.GetResponse();
                    Console.WriteLine(((HttpWebResponse)resp).StatusDescription);

                    Stream stream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(stream);
                    mytext = sr.ReadToEnd();
                    sr.Close();
                    resp.Close();

                }
                catch
                {
                }
                Console.WriteLine(mytext);
                // Si la respuesta es Vacia es porque no existe el File en EDMS.
                if ((mytext != "") && (!mytext.ToUpper().Contains("FAILURE")) && (!mytext.ToUpper().Contains("SIN ARCHIVO")))
                {
                    myurlprevia = mytext;

                    // Valida que Existe el Archivo pdf
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myurlprevia);
                    request.Method = "GET";

                    request.Headers.Add(HttpRequestHeader.AcceptLanguage, "en-gb,en;q=0.5");
                    request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");

                    request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                    request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
                    // Decompression undoes the gzip or deflate encoding requested above, so the
                    // bytes saved to disk are the plain PDF.
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // Any exception from the download, the extraction or the stored procedure is
                    // swallowed, and the loop moves on to the next row.
                    try
                    {
                        using HttpWebResponse resp = (HttpWebResponse)request.GetResponse();

                        // LogPath is joined by plain concatenation, so it needs a trailing
                        // separator. For example, "D:\work\" and doc_id 1234 give
                        // "D:\work\1234.pdf".
                        string myfilepath = LogPath + GEDO.ToString() + ".pdf";

                        using (var fileStream = System.IO.File.Create(myfilepath))
                        {
                            resp.GetResponseStream().CopyTo(fileStream);
                        }

                        string strtmp = "0";
                        strtmp = ReadPdfFile(myfilepath);
                        SqlCommand command2 = null;
                        command2 = new SqlCommand("Imperium_pdf_read");
                        command2.Connection = conn2;
                        command2.CommandType = CommandType.StoredProcedure;
                        command2.Parameters.Add(new SqlParameter("@action", "SIN USO"));
                        command2.Parameters.Add(new SqlParameter("@dbid", GEDO));
                        // The trailing ",0" means the list starts and ends with 0, for example
                        // "0,20123456789,0". A PDF with no matches sends "0,0".
                        command2.Parameters.Add(new SqlParameter("@listacuit", strtmp + ",0"));
                        rdr2 = command2.ExecuteReader();

                        rdr2.Close();
                        command2 = null;
                    }
                    catch
                    {
                    }
                }
                // SIN ARCHIVO without FAILURE means no PDF is fetched, and the fixed list "88,0"
                // is reported for this doc_id. Bodies containing FAILURE match neither branch, so
                // nothing is sent for them.
                if ((mytext != "") && (!mytext.ToUpper().Contains("FAILURE")) && (mytext.ToUpper().Contains("SIN ARCHIVO")))
                {
                    SqlCommand command2 = null;
                    command2 = new SqlCommand("Imperium_pdf_read");
                    command2.Connection = conn2;
                    command2.CommandType = CommandType.StoredProcedure;
                    command2.Parameters.Add(new SqlParameter("@action", "SIN USO"));
                    command2.Parameters.Add(new SqlParameter("@dbid", GEDO));
                    command2.Parameters.Add(new SqlParameter("@listacuit", "88" + ",0"));
                    rdr2 = command2.ExecuteReader();
                    rdr2.Close();
                    command2 = null;
                }
            }
        }

        /// <summary>
        /// Merges two PDFs into DocumentsPath plus the first input's file name, logging each step
        /// at LogPath. The second input is deleted only when iError is still 0 after the merge.
        /// </summary>
        static void MainMerge(string[] args)
        {
            AppSettingsReader settingsReader = new AppSettingsReader();
            // Reads the key LogPath, whereas Main reads LogFilePath.
            LogPath = settingsReader.GetValue("LogPath", typeof(string)).ToString();

            args = new string[] { @"c:\Users\usuario1\Downloads\PELLEREL_PDF_MERGE\TEST\141127B.pdf",
                @"c:\Users\usuario1\Downloads\PELLEREL_PDF_MERGE\TEST\141127.pdf" };
            iError = 0;
            try
            {
                Console.WriteLine("Recibí: " + args[0]);
                Console.WriteLine("Recibí: " + args[1]);
                AddInfo("----------------------------------", LogPath);
                AddInfo("RECIBIMOS PARAM 1: " + args[0], LogPath);
                AddInfo("RECIBIMOS PARAM 2: " + args[1], LogPath);
            }
            catch {
                Console.WriteLine("Error 1 ");
                iError = 77;
                AddInfo("Error en PDF Merge -- ERROR: " + iError.ToString(), LogPath);
            }

            try 
            { 
   }
            catch {
                Console.WriteLine("Error 2 ");
            iError = 66;
                AddInfo("Error en PDF Merge -- ERROR: " + iError.ToString(), LogPath);
            }

            Random random = new Random((int)DateTime.Now.Ticks);
            StringBuilder builder = new StringBuilder();
            char ch;
            for (int i = 0; i < 22; i++)
            {
                ch = System.Convert.ToChar(System.Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }

            string sFile;
            // Only the file name of args[0] is kept, so input "...\141127B.pdf" produces
            // DocumentsPath + "141127B.pdf". DocumentsPath therefore needs a trailing separator.
            sFile = settingsReader.GetValue("DocumentsPath", typeof(string)).ToString() + System.IO.Path.GetFileName(args[0]);

            Console.WriteLine("Archivo Temporal " + sFile);
            AddInfo("GENERAMOS TEMPORAL : " + sFile, LogPath);
            try
            {
                LocalPDFMergeFiles(sFile, args);
            }
            catch (System.Exception exc) {
                Console.WriteLine("Se produjo un error " + exc.Message );
                iError = 9;
                AddInfo("Error en PDF Merge -- ERROR: " + iError.ToString(), LogPath);
            }
            Console.WriteLine("Error "+iError.ToString());
            // iError is 99 when any source failed inside LocalPDFMergeFiles, and that skips the
            // logging and deletion below.
            if (iError == 0)
            {
                Console.WriteLine("Luego de hacer el PDF " + sFile);
                AddInfo("FINALIZADO EL PDF : " + sFile, LogPath);
                AddInfo("INICIO DE COPIADO EL PDF AL NAS : " + args[0], LogPath);
                try
                {
                }
                 finally
                {
                AddInfo("FIN DE COPIADO EL PDF AL NAS : " + args[0], LogPath);
                }
                try
                {
                    AddInfo("INICIO DE DELETE DEL TEMPORAL : " + sFile, LogPath);
                    AddInfo("FIN DEL DELETE DEL TEMPORAL : " + sFile, LogPath);

                    AddInfo("INICIO DELETE PARAM 2: " + args[1], LogPath);
                    // Removes the second input file. On failure, iError becomes 55 and is logged.
                    File.Delete(args[1]);
                    AddInfo("FIN DE DELETE PARAM 2 : " + args[1], LogPath);

               }
                catch {
                    iError = 55;
                    AddInfo("Error en PDF Merge -- ERROR: " + iError.ToString(), LogPath);
            
                }
            }
        }
    }
}
