/*
 * A console updater: a one-second timer runs a handler that walks a fixed list of files under a
 * Monitor lock on the timer. Missing files are downloaded, and files already present are checked
 * against the server with If-Modified-Since. Main polls until the handler sets IsComplete, waits
 * for a key, then stops the timer under the same lock and starts Asgard3.exe. A failed file
 * restarts the timer, so another pass can run a second later.
 */
using System;
using System.Timers;
using System.Net;
using System.IO;
using System.Collections.Generic;

namespace Asgard2Updater {
    class Program {
        static Timer updateTimer = new Timer();
        /// <summary>
        /// Written by the timer handler at the end of a pass and polled by Main's loop.
        /// </summary>
        private static bool IsComplete = false;
        static void Main(string[] args) {
            Console.Title = "Asgard3 Launcher";
            updateTimer.Interval = 1000;
            updateTimer.Elapsed +=new ElapsedEventHandler(updateTimer_Elapsed);
            updateTimer.Start();
            Console.WriteLine("Starting update process...");
            Console.WriteLine(Environment.NewLine);

            bool done = false;
            do {
                if(IsComplete) {
                    Console.ReadKey();
                    done = true;
                }
            } while(!done);

            // Taking the lock the handler uses makes Main wait for a running pass to finish before
            // stopping the timer and launching.
            lock(updateTimer) {
                updateTimer.Stop();
                System.Diagnostics.Process.Start(String.Format("{0}\\Asgard3.exe", Environment.CurrentDirectory));
            }
        }

        static void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // TryEnter rather than lock means a tick arriving while a pass runs, or while Main
            // holds the lock, returns at once instead of queueing.
            if(!System.Threading.Monitor.TryEnter(updateTimer)) {
                return;
            }
            // With the timer stopped, a pass runs once unless a failure restarts it.
            updateTimer.Stop();
            try {
                List<string> files_to_update = new List<string>();
                files_to_update.Add("Asgard3.exe");
                files_to_update.Add("MBNCSUtil.dll");
                files_to_update.Add("WardenHandler.dll");
                files_to_update.Add("zlib.dll");

                files_to_update.Add("Asgard3.Core.dll");

                files_to_update.Add("Asgard3WPF.exe");
                files_to_update.Add("Interop.iTunesLib.dll");


                foreach(string file in files_to_update) {
                    try {
                        if(File.Exists(String.Format("{0}\\{1}",Environment.CurrentDirectory,file))) {
                            CheckForUpdate(file);
                        } else {
                            DownloadFile(file);
                        }
                    } catch {
                        // The timer restarts for this file's failure, but the loop still goes on
                        // to the next file.
                        updateTimer.Start();
                    }
                }

                Console.WriteLine(Environment.NewLine);
                Console.WriteLine("Press any key to launch Asgard3.");
                IsComplete = true;
            } catch {
                updateTimer.Start();
            } finally {
                System.Threading.Monitor.Exit(updateTimer);
            }
        }
        private static void CheckForUpdate(string filename) {
            try {
                string strRemoteUri = String.Format("http://www.downloads.example/downloads/asgard3/{0}", filename);
                string localfile = String.Format("{0}\\{1}", Environment.CurrentDirectory, filename);
                DateTime LocalDateTime = File.GetLastWriteTime(localfile);

                HttpWebRequest request = WebRequest.Create(strRemoteUri) as HttpWebRequest;
                request.Method = "GET";
                // The server replies 304 when the file is not newer, which GetResponse raises as a
                // WebException caught below; any successful response means an update is
                // downloaded.
                request.IfModifiedSince = LocalDateTime;

                using(request.GetResponse()) {
                    Console.WriteLine("Update needed for {0}", filename);
                    DownloadFile(filename);
                }
            } catch(WebException ex) when((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified) {
                Console.WriteLine("No update needed for {0}", filename);
            }
        }

        private static void DownloadFile(string filename) {

            Console.WriteLine("Downloading file: {0}", filename);
            WebClient wClient = new WebClient();
            string localfile = String.Format("{0}\\{1}", Environment.CurrentDirectory, filename);
            try {
                // Writing to "name.part" first means the local file is deleted and replaced only
                // after a complete download.
                wClient.DownloadFile(String.Format("http://www.downloads.example/downloads/asgard3/{0}",filename), localfile + ".part");
                File.Delete(localfile);
                File.Move(localfile + ".part", localfile);
            } catch(WebException ex) {
                Console.WriteLine("ERROR: Downloading File http://www.downloads.example/downloads/asgard3/{0}, Information: {1}", filename, ex.Message);
                updateTimer.Start();
            }
        }
    }
}
