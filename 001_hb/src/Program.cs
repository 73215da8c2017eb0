/*
 * CGI entry point: sets up log4net from hb.exe.config, writes the HTTP header, then builds the
 * FrontController and runs its handler. Any exception ends the response with the body Error and
 * exit code 1; success exits with 0.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Text;

namespace hb
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger("hb");

        [STAThread]
        static void Main(string[] args)
        {
            XmlConfigurator.Configure(new FileInfo("hb.exe.config"));

            log.Info("==============================");
            log.Info("Application is starting...");

            // UTF-8 without a byte-order mark, because a BOM written ahead of the header would
            // corrupt the response. The blank line after Content-Type ends the headers.
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("Content-Type: text/html; charset=utf-8\r\n\r\n");
            Console.Out.Flush();

            try
            {
                FrontController frontController = new FrontController();
                frontController.ProcessRequest();

                Console.Out.Flush();

                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                log.Error("An error occured while running hb.exe");
                log.Error(ex.ToString());

                Console.Write("Error");
                Console.Out.Flush();
                
                Environment.Exit(1);
            }
        }
    }
}
