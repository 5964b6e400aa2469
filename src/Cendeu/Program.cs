/*
 * Moves records out of a MongoDB collection into SQL Server through a stored procedure, and
 * deletes each Mongo document once the procedure reports it as accepted. Main reads settings from
 * the app config and builds a filter from an optional period argument and an optional CUIT
 * argument. It then repeatedly fetches up to 5000 matching documents, sorted by iden descending.
 * Each document's string fields are sent to cendeu_mongo_batch on a fresh SQL connection, and a
 * resultado of 1 causes the document to be deleted by _id. Passes repeat until one deletes
 * nothing, so each new query only sees documents still left in the collection.
 */
using System;
using System.Configuration;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;

namespace elvonor
{
    /// <summary>
    /// Holds the static Mongo handles, the typed record class and the entry point; Main does all of
    /// the transfer work itself.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Filled by syroniaconnect; Main builds its own local client, database and collection
        /// instead of reading these.
        /// </summary>
        public static IMongoClient qclient;
        public static IMongoDatabase qdb;
        public static IMongoCollection<BsonDocument> rcollection;

        /// <summary>
        /// Typed shape of a stored record: every payload field is a string, and each BsonElement
        /// name is the element name used in the stored document.
        /// </summary>
        public class qCendeu
        {
            /// <summary>
            /// Bound to the document's _id, the same value Main later uses to delete a transferred
            /// record.
            /// </summary>
            [BsonId]
            public ObjectId Id { get; set; }

            [BsonElement("codigo_ent")]
            public string codigo_ent { get; set; }
            [BsonElement("fec_inf")]
            public string fec_inf { get; set; }
            [BsonElement("tipo")]
            public string tipo { get; set; }
            [BsonElement("iden")]
            public string iden { get; set; }
            [BsonElement("actividad")]
            public string actividad { get; set; }
            [BsonElement("situacion")]
            public string situacion { get; set; }
            [BsonElement("prestamos")]
            public string prestamos { get; set; }
            [BsonElement("particip")]
            public string particip { get; set; }
            [BsonElement("garotor")]
            public string garotor { get; set; }
            [BsonElement("o_cptos")]
            public string o_cptos { get; set; }
            [BsonElement("garprefa")]
            public string garprefa { get; set; }
            [BsonElement("garprefb")]
            public string garprefb { get; set; }
            [BsonElement("singarpref")]
            public string singarpref { get; set; }
            [BsonElement("cgarprefa")]
            public string cgarprefa { get; set; }
            [BsonElement("cgarprefb")]
            public string cgarprefb { get; set; }
            [BsonElement("sincgarpre")]
            public string sincgarpre { get; set; }
            [BsonElement("previ")]
            public string previ { get; set; }
            [BsonElement("deuda_cubr")]
            public string deuda_cubr { get; set; }
            [BsonElement("proc_jud")]
            public string proc_jud { get; set; }
            [BsonElement("refinanc")]
            public string refinanc { get; set; }
            [BsonElement("rec_oblig")]
            public string rec_oblig { get; set; }
            [BsonElement("sit_juridi")]
            public string sit_juridi { get; set; }
            [BsonElement("irre_dispt")]
            public string irre_dispt { get; set; }
            /// <summary>
            /// The property is named dia_atraso but is bound to the stored element dias_atraso,
            /// matching the name Main reads at the field-by-field copy.
            /// </summary>
            [BsonElement("dias_atraso")]
            public string dia_atraso { get; set; }
            [BsonElement("vigente")]
            public string vigente { get; set; }
            [BsonElement("modified")]
            public string modified { get; set; }
            [BsonElement("id_persona")]
            public string id_persona { get; set; }
            [BsonElement("dbf_filename")]
            public string dbf_filename { get; set; }
        }

        /// <summary>
        /// Creates a MongoClient from the connection string and selects dbName, storing both in the
        /// static fields so later code can share one client.
        /// </summary>
        public static void syroniaconnect(string connectionString, string dbName, string tblName)
        {
            qclient = new MongoClient(connectionString);
            qdb = qclient.GetDatabase(dbName);
        }

        /// <summary>
        /// Arguments are positional: args[0] is the period and args[1] is the CUIT, so a CUIT can
        /// only be given together with a period.
        /// </summary>
        static void Main(string[] args)
        {
            // Convert.ToInt16 returns 0 when the key is missing (null) and throws FormatException
            // for a non-numeric value, which would stop the program before any work starts.
            int qVDO3_Instance = Convert.ToInt16(ConfigurationManager.AppSettings.Get("VDO3_Instance"));
            string qLogFilePath = ConfigurationManager.AppSettings.Get("LogFilePath");
            string qDBFSourcePath = ConfigurationManager.AppSettings.Get("DBFSourcePath");
            string qVDO3_DSN = ConfigurationManager.AppSettings.Get("VDO3_DSN");
            string qVDO3_SkipIt = ConfigurationManager.AppSettings.Get("VDO3_SkipIt");
            string qAFIPSourcePath = ConfigurationManager.AppSettings.Get("AFIPSourcePath");
            string qAMXLogFilePath = ConfigurationManager.AppSettings.Get("AMXLogFilePath");
            string qAMXSourcePath = ConfigurationManager.AppSettings.Get("AMXSourcePath");
            string qAMXTargetCSVPath = ConfigurationManager.AppSettings.Get("AMXTargetCSVPath");
            string qAMXTargetFolderPath = ConfigurationManager.AppSettings.Get("AMXTargetFolderPath");
            string qVDO3_ProcessFrom = ConfigurationManager.AppSettings.Get("VDO3_ProcessFrom");
            string qVDO3_ProcessTo = ConfigurationManager.AppSettings.Get("VDO3_ProcessTo");
            string qBCRA_EmpresasORpersonas = ConfigurationManager.AppSettings.Get("BCRA_EmpresasORpersonas");

            string qCUIT_Arg = "";
            string qPeriodo_Arg = "";
            Console.WriteLine("Procesar Cendeu en MongoDB e insertar en SQL Pellerel");
            Console.WriteLine("Sin parámetros procesa lotes y los borra");
            Console.WriteLine("Parámetro 1 = período procesa solo ese período");
            Console.WriteLine("Parámetro 2 = cuit procesa solo ese cuit");
            // A missing argument throws IndexOutOfRangeException, which is swallowed; with one
            // argument the period is set and the CUIT stays empty.
            try
            {
                qPeriodo_Arg = args[0];
                qCUIT_Arg = args[1];
            }
            catch { }

            int qContador = 0;
            // Starts at 1 only so the outer while runs its first pass; each pass resets it to 0
            // and counts real deletions.
            int qBorrados = 1;

            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("fec_inf", "201901");

            // Only DB_URL decides which Mongo server is used; the database and collection names
            // below are fixed in code.
            string DB_URL = ConfigurationManager.AppSettings.Get("DB_URL");
            MongoClient dbClient = new MongoClient(DB_URL);

            IMongoDatabase dBase = dbClient.GetDatabase("syronia");
            IMongoCollection<BsonDocument> rcollection = dBase.GetCollection<BsonDocument>("cendeu");

            var builder2 = new FilterDefinitionBuilder<BsonDocument>();
            // Chooses the query: no period gives an empty filter (every document), period only
            // gives fec_inf equal to it, and period plus CUIT also requires iden to match.
            // Example: args "201901" alone selects all documents whose fec_inf is "201901".
            var filter2 = qPeriodo_Arg == "" ? builder2.Empty : qCUIT_Arg == "" ? builder2.Eq("fec_inf", qPeriodo_Arg) : builder2.Eq("fec_inf", qPeriodo_Arg) & builder2.Eq("iden", qCUIT_Arg);

            // Loops while the previous pass deleted at least one document. A pass that deletes
            // nothing, because the filter matches nothing or every procedure call failed or
            // returned another resultado, ends the program.
            while (qBorrados > 0)
            {

                qContador = 0;
                qBorrados = 0;
                // Each pass re-runs the query, so documents deleted earlier drop out and the next
                // 5000 take their place; the using block disposes the cursor at the end of the
                // pass.
                using (var cursor = rcollection.Find(filter2).Limit(5000).Sort("{iden:-1}").ToCursor())
                {


                    // MoveNext pulls the next server batch into cursor.Current until the limited
                    // result is used up.
                    while (cursor.MoveNext())
                    {

                        var batch = cursor.Current;

                        foreach (var q_document in batch)
                        {
                            try
                            {
                                // The BsonDocument indexer throws for a missing element, so a
                                // document without fec_inf is printed again in the catch using
                                // fecha_inf instead.
                                Console.WriteLine("Registro:" + qContador.ToString() + " " + q_document["iden"]?.ToString() + " " + q_document["_id"]?.ToString() + " " + q_document["fec_inf"]?.ToString());
                            }
                            catch
                            {
                                Console.WriteLine("Registro:" + qContador.ToString() + " " + q_document["iden"]?.ToString() + " " + q_document["_id"]?.ToString() + " " + q_document["fecha_inf"]?.ToString());
                            }

                            // Numbers the documents seen in the current pass only, since it is
                            // reset at the top of each pass.
                            qContador++;

                            try
                            {
                                // AsString throws if a field is missing or not a BSON string. Any
                                // such exception, and any SQL error later in this block, goes to
                                // the outer catch, and the document is neither sent nor deleted.
                                var qcodigo_ent = q_document["codigo_ent"].AsString;
                                string qfec_inf;
                                // Period is taken from fec_inf, or from fecha_inf for documents
                                // stored under that name.
                                try
                                {
                                    qfec_inf = q_document["fec_inf"].AsString;
                                }
                                catch
                                {
                                    qfec_inf = q_document["fecha_inf"].AsString;
                                }
                                string qtipo = q_document["tipo"].AsString;
                                string qiden = q_document["iden"].AsString;
                                string qactividad = q_document["actividad"].AsString;
                                string qsituacion = q_document["situacion"].AsString;
                                string qprestamos = q_document["prestamos"].AsString;
                                string qparticip = q_document["particip"].AsString;
                                string qgarotor = q_document["garotor"].AsString;
                                string qo_cptos = q_document["o_cptos"].AsString;
                                string qgarprefa = q_document["garprefa"].AsString;
                                string qgarprefb = q_document["garprefb"].AsString;
                                string qsingarpref = q_document["singarpref"].AsString;
                                string qcgarprefa = q_document["cgarprefa"].AsString;
                                string qcgarprefb = q_document["cgarprefb"].AsString;
                                string qsincgarpre = q_document["sincgarpre"].AsString;
                                string qprevi = q_document["previ"].AsString;
                                string qdeuda_cubr = q_document["deuda_cubr"].AsString;
                                string qproc_jud = q_document["proc_jud"].AsString;
                                string qrefinanc = q_document["refinanc"].AsString;
                                string qrec_oblig = q_document["rec_oblig"].AsString;
                                string qsit_juridi = q_document["sit_juridi"].AsString;
                                string qirre_dispt = q_document["irre_dispt"].AsString;
                                string qdia_atraso = q_document["dias_atraso"].AsString;
                                string qvigente = q_document["vigente"].AsString;
                                string qdbf_filename = q_document["dbf_filename"].AsString;
                                // An empty days value is sent as "0"; any other text is passed
                                // through unchanged.
                                if (qdia_atraso == "")
                                {
                                    qdia_atraso = "0";
                                }


                            using SqlConnection CnnSQL = new SqlConnection(qVDO3_DSN);
                            // A separate connection is opened per document; the using declaration
                            // disposes it when this try block exits, including on error.
                            SqlCommand CmdSQL = null;
                            CnnSQL.Open();

                            // Runs the stored procedure with 26 named parameters, all string
                            // values copied from the document without conversion.
                            CmdSQL = new SqlCommand("cendeu_mongo_batch");
                            CmdSQL.Connection = CnnSQL;
                            CmdSQL.CommandType = System.Data.CommandType.StoredProcedure;

                            CmdSQL.Parameters.Add(new SqlParameter("@codigo_ent", qcodigo_ent));


                            CmdSQL.Parameters.Add(new SqlParameter("@fec_inf", qfec_inf));
                            CmdSQL.Parameters.Add(new SqlParameter("@tipo", qtipo));
                            CmdSQL.Parameters.Add(new SqlParameter("@iden", qiden));

                            CmdSQL.Parameters.Add(new SqlParameter("@actividad", qactividad));
                            CmdSQL.Parameters.Add(new SqlParameter("@situacion", qsituacion));
                            CmdSQL.Parameters.Add(new SqlParameter("@prestamos", qprestamos));
                            CmdSQL.Parameters.Add(new SqlParameter("@particip", qparticip));
                            CmdSQL.Parameters.Add(new SqlParameter("@garotor", qgarotor));

                            CmdSQL.Parameters.Add(new SqlParameter("@o_cptos", qo_cptos));
                            CmdSQL.Parameters.Add(new SqlParameter("@garprefa", qgarprefa));
                            CmdSQL.Parameters.Add(new SqlParameter("@garprefb", qgarprefb));
                            CmdSQL.Parameters.Add(new SqlParameter("@singarpref", qsingarpref));
                            CmdSQL.Parameters.Add(new SqlParameter("@cgarprefa", qcgarprefa));

                            CmdSQL.Parameters.Add(new SqlParameter("@cgarprefb", qcgarprefb));
                            CmdSQL.Parameters.Add(new SqlParameter("@sincgarpre", qsincgarpre));
                            CmdSQL.Parameters.Add(new SqlParameter("@previ", qprevi));
                            CmdSQL.Parameters.Add(new SqlParameter("@deuda_cubr", qdeuda_cubr));
                            CmdSQL.Parameters.Add(new SqlParameter("@proc_jud", qproc_jud));

                            CmdSQL.Parameters.Add(new SqlParameter("@refinanc", qrefinanc));
                            CmdSQL.Parameters.Add(new SqlParameter("@rec_oblig", qrec_oblig));
                            CmdSQL.Parameters.Add(new SqlParameter("@sit_juridi", qsit_juridi));
                            CmdSQL.Parameters.Add(new SqlParameter("@irre_dispt", qirre_dispt));
                            // The parameter name follows the property name dia_atraso, while the
                            // value came from the dias_atraso element.
                            CmdSQL.Parameters.Add(new SqlParameter("@dia_atraso", qdia_atraso));

                            CmdSQL.Parameters.Add(new SqlParameter("@vigente", qvigente));
                            CmdSQL.Parameters.Add(new SqlParameter("@dbf_filename", qdbf_filename));

                            SqlDataReader ReaderSQL = null;

                            // Every row the procedure returns is read, but only the last row's
                            // resultado is kept; with no rows it stays 0 and the document is not
                            // deleted.
                            ReaderSQL = CmdSQL.ExecuteReader();

                            short qresultado = 0;
                            while (ReaderSQL.Read())
                            {
                                // The column value is turned into text and then parsed, so a
                                // non-numeric value throws and lands in the outer catch.
                                qresultado = Convert.ToInt16(ReaderSQL["resultado"].ToString());


                            }

                            ReaderSQL.Close();

                            // A resultado of 1 is the only outcome that removes the document from
                            // Mongo; any other value leaves it in place.
                            if (qresultado == 1)
                            {
                                //Borro el documento con el _id
                                var builder3 = new FilterDefinitionBuilder<BsonDocument>();
                                // Matches on the document's own _id value, so exactly that record
                                // is targeted.
                                var filter3 = builder3.Eq("_id", q_document["_id"]);

                                rcollection.DeleteOne(filter3);
                                // Counting the deletion keeps the outer loop running for another
                                // pass.
                                qBorrados++;

                                try
                                {
                                    Console.WriteLine("Borramos de Mongo:" + q_document["iden"]?.ToString() + " " + q_document["_id"]?.ToString() + " " + q_document["fec_inf"]?.ToString());
                                }
                                catch
                                {
                                    Console.WriteLine("Borramos de Mongo:" + q_document["iden"]?.ToString() + " " + q_document["_id"]?.ToString() + " " + q_document["fecha_inf"]?.ToString());
                                }
                            }

                            // Cleanup errors are swallowed here so they never reach the outer
                            // handler after a delete has already happened.
                            try
                            {
                                ReaderSQL.Close();
                                CmdSQL.Dispose();
                                CnnSQL.Close();
                                CnnSQL.Dispose();
                            }
                            catch
                            {

                            }
                            }
                            catch { Console.WriteLine("ERROR VER CAMPO FEC_INF"); }
                        }

                    }
                }
            }
        }
    }
}
