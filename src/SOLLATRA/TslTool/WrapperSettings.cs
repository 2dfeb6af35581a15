/*
 * Turns parsed command-line arguments into a settings object whose values cannot change after
 * construction. It picks a file or a URL as the source, fills defaults for store names, thread
 * count and timeout, and lets some options override others. Skipping CRLs cancels both CRL folder
 * installation and CRL download. Giving a CRL input folder turns off TSL, certificate and root
 * processing.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SOLLATRA.TslTool
{
    internal class WrapperSettings
    {
        #region Constructors

        internal WrapperSettings(CmdLineArgs args)
        {
            // FileName wins when non-empty; otherwise Url is used, and Mode records the same
            // choice, so Data and Mode agree. For example, an empty FileName and a Url of "x" give
            // Data "x" and Mode Url.
            Data = string.IsNullOrEmpty(args.FileName) ? args.Url : args.FileName;
            Mode = string.IsNullOrEmpty(args.FileName) ? TslWrapper.WrapperMode.Url : TslWrapper.WrapperMode.File;
            SkipCrl = args.SkipCrl;
            SkipCerts = args.SkipCerts;
            SkipRoot = args.SkipRoot;
            Location = args.LocalMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            StoreList = new List<string>();
            CaStoreList = new List<string>();
            DisableConsoleOutput = args.DisableConsoleOutput;
            DisableLog = args.DisableLog;
            OnlyDownloadCrl = args.OnlyDownloadCrl;
            InstallCrlFromFolder = args.InstallCrlFromFolder;
            SkipTslLoad = false;
            RemoveOutOfDateCrl = args.RemoveOutOfDateCrl;
            RemoveOutOfDateCerts = args.RemoveOutOfDateCert;
            ForceInstallCrl = args.ForceInstallCrl;
            FixedCrlAddress = null;
            OCSPFolder = null;
            InCrlFolder = null;
            OnlyValidCA = args.OnlyValidCa;
            // Timeout is assigned again below from the arguments; 10 here matches that fallback.
            Timeout = 10;
            // Clearing InstallCrlFromFolder here also keeps it from triggering the skip block at
            // the end. InCrlFolder is not cleared and can still trigger that block.
            if (SkipCrl)
            {
                InstallCrlFromFolder = null;
                OnlyDownloadCrl = false;
            }

            // A null or empty list falls back to the single store "Root"; a given list is copied
            // into a new list rather than shared.
            if (args.StorageNames == null || args.StorageNames.Count == 0)
            {
                StoreList.Add("Root");
            }
            else
            {
                StoreList.AddRange(args.StorageNames);
            }

            if (args.CaStorageNames == null || args.CaStorageNames.Count == 0)
            {
                CaStoreList.Add("Ca");
            }
            else
            {
                CaStoreList.AddRange(args.CaStorageNames);
            }

            // Zero or negative counts become 1, so -3 gives 1 thread.
            if (args.ThreadsCount <= 0)
            {
                ThreadsCount = 1;
            }
            else
            {
                ThreadsCount = args.ThreadsCount;
            }

            // Zero or negative values fall back to 10, so a TimeOut of 0 gives 10.
            if (args.TimeOut <= 0)
            {
                Timeout = 10;
            }
            else
            {
                Timeout = args.TimeOut;
            }

            // Enum.Parse is case-sensitive and accepts a member name or a number string. A null
            // value or an unknown name throws, while an undefined number such as "7" is accepted
            // as is.
            CrlRemoveFrom = (RemoveFromType) System.Enum.Parse(typeof(RemoveFromType), args.CrlRemoveFrom);

            // An empty list is treated like none, so FixedCrlAddress stays null and
            // LoadCRLFromFixedList stays false.
            if (args.FixedCrlAddress != null && args.FixedCrlAddress.Count > 0)
            {
                FixedCrlAddress = args.FixedCrlAddress;
            }

            if (!string.IsNullOrEmpty(args.InCrlFolder))
            {
                InCrlFolder = args.InCrlFolder;
            }

            if (!string.IsNullOrEmpty(args.OCSPFolder))
            {
                OCSPFolder = args.OCSPFolder;
            }

            // True when either folder is non-empty. For example, InCrlFolder "in" with no
            // InstallCrlFromFolder skips certificates, roots and the TSL load.
            if (!(string.IsNullOrEmpty(InstallCrlFromFolder) && string.IsNullOrEmpty(InCrlFolder)))
            {
                SkipCerts = true;
                SkipRoot = true;
                SkipTslLoad = true;
            }
        }

        #endregion

        #region Properties

        internal bool RemoveOutOfDateCrl { get; private set; }

        internal bool RemoveOutOfDateCerts { get; private set; }

        internal bool SkipTslLoad { get; private set; }

        internal StoreLocation Location { get; private set; }

        internal bool SkipCrl { get; private set; }

        internal bool SkipCerts { get; private set; }

        internal bool OnlyValidCA { get; private set; }

        internal bool SkipRoot { get; private set; }

        internal TslWrapper.WrapperMode Mode { get; private set; }

        internal string Data { get; private set; }

        internal List<string> StoreList { get; private set; }

        internal List<string> CaStoreList { get; private set; }

        internal bool DisableLog { get; private set; }

        internal bool DisableConsoleOutput { get; private set; }

        internal bool OnlyDownloadCrl { get; private set; }

        internal string InstallCrlFromFolder { get; private set; }

        internal int ThreadsCount { get; private set; }

        internal int Timeout { get; private set; }

        internal RemoveFromType CrlRemoveFrom { get; private set; }

        internal bool ForceInstallCrl { get; private set; }

        internal IList<string> FixedCrlAddress { get; private set; }

        /// <summary>
        /// True only when the constructor was given a non-empty fixed address list.
        /// </summary>
        internal bool LoadCRLFromFixedList => FixedCrlAddress != null;

        internal string OCSPFolder { get; private set; }

        internal string InCrlFolder { get; private set; }

        #endregion
    }
}
