/*
 * A Windows service that polls an exchange file, named in app settings, and runs a masking stored
 * procedure when that file requests it. Only the file's last line is read, as pipe-separated
 * fields: status, connection string, table name and column list. Status "1" starts a job: the file
 * is first rewritten with "2" as a lock, the procedure runs, and then "0" is written. Any failure
 * writes "2". The file is the only state shared between timer ticks and the direct call made at
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using EnmascaradorService.Classes;
using System.Net.NetworkInformation;

namespace EnmascaradorService
{
    public partial class Service1 : ServiceBase
    {       
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so StatusVerifier calls may
        /// overlap. The status field in the file is the only thing that keeps a job from being
        /// started twice.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // AutoReset defaults to true, so the handler runs every 5000 ms until the timer is
            // disabled.
            timer.Elapsed += new ElapsedEventHandler(this.StatusVerifier);
            timer.Interval = 5000;
            timer.Enabled = true;

            // The timer is already enabled, so ticks can fire during this 20-second wait, before
            // the direct call below.
            System.Threading.Thread.Sleep(20000);
            StatusVerifier(null, null);
        }

        private void StatusVerifier(object source, ElapsedEventArgs e)
        {
            try
            {
                // If the key is missing, filePath is null and File.Exists returns false, so the
                // "file not found" branch is logged.
                string filePath = System.Configuration.ConfigurationManager.AppSettings["archivo_intercambiador"];

                                if (File.Exists(filePath))
                { 
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        string line = "";
                        string[] lineSplitted = new string[0];
                        // Read next line until EOF, keep last
                        while (sr.Peek() >= 0)
                        {
                            // Only the last line's fields survive the loop. An empty file leaves
                            // lineSplitted with zero elements.
                            line = sr.ReadLine();
                            lineSplitted = line.Split('|');
                        }
                        // PROCEDIMIENTOS //
                        string enmascaraDatosSP = "SPR_UDP_ENMASCARARDATOS"; 
                        // VARIABLES //
                        string status = lineSplitted[0]; // 0, 1, 2
                        // A last line with fewer than four fields throws IndexOutOfRangeException
                        // here. The outermost catch logs it, and the file is left unchanged.
                        string actualConexion = lineSplitted[1];
                        string tableName = lineSplitted[2];
                        string columnNames = lineSplitted[3];

                        // The reader must be released before writeToFile reopens the same path for
                        // writing, or that open would fail on the file share.
                        sr.Close();
                        sr.Dispose();

                        // ---------------
                        try
                        {
                            // CONSTRUCCIÓN DE "SQLCONNECTION"
                            if (status == "1")
                            {
                                // Only status "1" starts a job.
                                Log.WriteLog("\t\t PROCESO INICIADO : [TABLA] = " + tableName + ", [PARAMETROS] = " + columnNames);
                                // Writing "2" before running marks the job as taken, so later
                                // ticks go to the "already running" branch. If the rewrite fails,
                                // the procedure is not run.
                                if (writeToFile(filePath, "2" + "|" + lineSplitted[1] + "|" + lineSplitted[2] + "|" + lineSplitted[3]))
                                {
                                    // The connection string comes from the exchange file, not from
                                    // app settings.
                                    using (SqlConnection SQLConnection = new SqlConnection(actualConexion))
                                    using (SqlCommand enmascaraDatosCommand = new SqlCommand(enmascaraDatosSP, SQLConnection))
                                    {
                                        try
                                        {
                                            enmascaraDatosCommand.CommandType = CommandType.StoredProcedure;
                                            SqlParameter[] enmascaraDatosParameters = {
                                                    new SqlParameter("@PI_NOMBRE_TABLA", tableName),
                                                    new SqlParameter("@PI_COLUMNAS", columnNames)
                                                };
                                            // The table and column names are sent as parameter
                                            // values to the procedure and are not concatenated
                                            // into SQL here.
                                            enmascaraDatosCommand.Parameters.AddRange(enmascaraDatosParameters);
                                            SQLConnection.Open();
                                            enmascaraDatosCommand.ExecuteNonQuery();

                                            // The connection is closed before the file is updated,
                                            // so the closing write does not depend on it.
                                            SQLConnection.Close();

                                            try
                                            {
                                                // Writing "0" keeps the other three fields. Since
                                                // only "1" starts work, the job stays idle until the
                                                // file is set to "1" again.
                                                if (writeToFile(filePath, "0|" + lineSplitted[1] + "|" + lineSplitted[2] + "|" + lineSplitted[3]))
                                                {
                                                    Log.WriteLog("Fichero de intercambiador actualizado");
                                                }
                                                else
                                                {
                                                    Log.WriteLog("No se pudo reescribir el fichero para cierre");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Status "2" is left after a failure, so this
                                                // service never retries the job by itself.
                                                writeToFile(filePath, "2" + "|" + lineSplitted[1] + "|" + lineSplitted[2] + "|" + lineSplitted[3]);
                                                Log.WriteLog(ex.Message);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // Reached if opening, executing or parameter setup
                                            // fails. The job stays marked "2".
                                            writeToFile(filePath, "2" + "|" + lineSplitted[1] + "|" + lineSplitted[2] + "|" + lineSplitted[3]);
                                            Log.WriteLog(ex.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    Log.WriteLog("No se pudo reescribir el fichero para bloqueo de otros hilos");
                                }
                            }
                            else
                            {
                                // Statuses "0" and "2" both land here, so this is logged on every
                                // tick, about every five seconds.
                                Log.WriteLog("Se esta ejecutando un proceso actualmente: [TABLA] = " + tableName + ", [PARAMETROS] = " + columnNames);
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch runs after the fields have been read, so the indexes
                            // below are valid. The file is marked "2".
                            writeToFile(filePath, "2" + "|" + lineSplitted[1] + "|" + lineSplitted[2] + "|" + lineSplitted[3]);
                            Log.WriteLog("Ocurrió una excepción durante la ejecución del timer: " + ex.Message);
                        }
                    }
                }
                else 
                {
                    // Logged on every tick for as long as the file is absent.
                    Log.WriteLog("No se encuentra el archivo: " + filePath);
                }
            }
            catch(Exception ex)
            {
                Log.WriteLog("Ocurrió una excepción durante la ejecución del timer: " + ex.Message);
            }
        }

        /// <summary>
        /// Method that reintentes write a new line in a file. If try fails it'l return on false.
        /// </summary>
        /// <param name="filePath">Configuration file name.</param>
        /// <param name="line">Line to be writed in the file.</param>
        /// <returns>A bool if the upate fails.</returns>
        /// 
        private bool writeToFile(string filePath, string line)
        {
            try
            {
                // The file is never created here. A missing file gives false without writing.
                if (File.Exists(filePath))
                {
                    // The writer is not in append mode, so the file is truncated and then holds
                    // only this one line.
                    StreamWriter sw = new StreamWriter(filePath);
                    sw.WriteLine(line);
                    sw.Close();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("Excepción durante la escritura del fichero intercambiador: " + ex.Message);
                return false;
            }
        }

        protected override void OnStop()
        {
            
        }
    }
}
