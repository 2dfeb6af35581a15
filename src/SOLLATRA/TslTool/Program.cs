/*
 * Parses the command line and, on success, runs the TSL workflow in a fixed order: load the TSL,
 * install the root and CA certificates, optionally remove expired certificates, and install CRLs
 * from one source. It then optionally installs forced CRLs, removes expired CRLs and copies CRLs
 * to the OCSP folder. Any exception stops the run, is reported, and gives exit code 1.
 */
using System;
using CommandLine;

namespace SOLLATRA.TslTool
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            return Parser.Default.ParseArguments<CmdLineArgs>(args)
                .MapResult(Run, errors => errors.IsHelp() ? 0 : 1);
        }

        private static int Run(CmdLineArgs args)
        {
            TslWrapper wrapper = null;
            try
            {
                var settings = new WrapperSettings(args);
                wrapper = new TslWrapper(settings);
                wrapper.LoadTSL();
                wrapper.LoadAndInstallRootCertificate();
                wrapper.InstallCaCertificates();
                if (settings.RemoveOutOfDateCerts)
                {
                    wrapper.RemoveOutOfDateCerts();
                }

                if (!string.IsNullOrEmpty(settings.InstallCrlFromFolder))
                {
                    wrapper.InstallAllCrlFromFolder();
                }
                else if (!settings.SkipTslLoad && !settings.SkipCrl)
                {
                    if (settings.LoadCRLFromFixedList)
                    {
                        wrapper.LoadAndInstallCrlFromFixedList();
                    }
                    else
                    {
                        wrapper.LoadAndInstallAllCrl();
                    }
                }

                if (settings.ForceInstallCrl && !settings.SkipTslLoad)
                {
                    wrapper.LoadAndInstallSpecialCrl();
                }

                if (settings.RemoveOutOfDateCrl)
                {
                    wrapper.RemoveOutOfDateCrl(settings.CrlRemoveFrom);
                }

                wrapper.CopyCRLtoOCSPFolder();
                return 0;
            }
            catch (Exception ex)
            {
                if (!args.DisableConsoleOutput)
                {
                    Console.WriteLine(ex.Message);
                }

                // wrapper is still null if WrapperSettings or the TslWrapper constructor threw,
                // and in that case the message is not logged.
                wrapper?.LogMessage(ex.Message, TslWrapper.EventLevel.Error);
                return 1;
            }
        }
    }
}
