/*
 * Declares the command-line options that CommandLineParser binds by switch name. Main parses the
 * arguments into one instance and passes it to Run, which builds WrapperSettings from it. Each
 * bool option is true only when its switch is present.
 */
using System.Collections.Generic;
using CommandLine;

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Параметры командной строки
    /// </summary>
    internal class CmdLineArgs
    {
        [Option("file", HelpText = "Путь к файлу TSL.")]
        public string FileName { get; set; }

        /// <summary>
        /// No Required or SetName attribute links this to --file, so the parser neither demands one
        /// of them nor stops both from being given.
        /// </summary>
        [Option("url", HelpText = "URL адрес для загрузки TSL (если не задан --file).")]
        public string Url { get; set; }

        [Option("skipcrl", HelpText = "Не загружать и не устанавливать CRL.")]
        public bool SkipCrl { get; set; }

        [Option("skipcerts", HelpText = "Не устанавливать сертификаты УЦ из TSL.")]
        public bool SkipCerts { get; set; }

        [Option("skiproot", HelpText = "Не устанавливать сертификат головного УЦ.")]
        public bool SkipRoot { get; set; }

        [Option("localmachine", HelpText = "Использовать хранилища LocalMachine вместо CurrentUser.")]
        public bool LocalMachine { get; set; }

        /// <summary>
        /// Separator splits one value such as Root,My into two list entries. No Default is declared
        /// here, so the Root default named in the help text is not set by the parser.
        /// </summary>
        [Option("storages", Separator = ',', HelpText = "Хранилища для сертификата головного УЦ через запятую (по умолчанию Root).")]
        public IList<string> StorageNames { get; set; }

        [Option("castorages", Separator = ',', HelpText = "Хранилища для сертификатов и CRL УЦ через запятую (по умолчанию Ca).")]
        public IList<string> CaStorageNames { get; set; }

        [Option("noconsole", HelpText = "Не выводить сообщения в консоль.")]
        public bool DisableConsoleOutput { get; set; }

        [Option("nolog", HelpText = "Не вести журнал.")]
        public bool DisableLog { get; set; }

        [Option("onlydownloadcrl", HelpText = "Только загрузить CRL в папку tmp, не устанавливая их.")]
        public bool OnlyDownloadCrl { get; set; }

        /// <summary>
        /// A non-empty folder makes Run install CRLs from it instead of downloading them from the
        /// TSL or from the fixed list.
        /// </summary>
        [Option("installcrlfromfolder", HelpText = "Установить все CRL из указанной папки (TSL не загружается).")]
        public string InstallCrlFromFolder { get; set; }

        [Option("removeoutofdatecrl", HelpText = "Удалить CRL с истёкшим сроком действия.")]
        public bool RemoveOutOfDateCrl { get; set; }

        [Option("removeoutofdatecert", HelpText = "Удалить сертификаты с истёкшим сроком действия из хранилищ УЦ.")]
        public bool RemoveOutOfDateCert { get; set; }

        /// <summary>
        /// This is a plain string, so the parser does not check it against the three listed values;
        /// only FolderAndStore is filled in when the switch is omitted.
        /// </summary>
        [Option("crlremovefrom", Default = "FolderAndStore", HelpText = "Откуда удалять истекшие CRL: Folder, Store или FolderAndStore.")]
        public string CrlRemoveFrom { get; set; }

        [Option("forceinstallcrl", HelpText = "Загрузить и установить CRL УЦ из параметра конфигурации ForceCrlForCA.")]
        public bool ForceInstallCrl { get; set; }

        [Option("onlyvalidca", HelpText = "Обрабатывать только УЦ со статусом аккредитации Действует.")]
        public bool OnlyValidCa { get; set; }

        /// <summary>
        /// Without a Default attribute, an omitted switch leaves 0 here, not the 1 in the help
        /// text; timeout likewise stays 0 rather than 10.
        /// </summary>
        [Option("threads", HelpText = "Число потоков загрузки CRL (по умолчанию 1).")]
        public int ThreadsCount { get; set; }

        [Option("timeout", HelpText = "Тайм-аут загрузки в секундах (по умолчанию 10).")]
        public int TimeOut { get; set; }

        /// <summary>
        /// Run uses this list only when no install folder is given and neither TSL loading nor CRLs
        /// are skipped.
        /// </summary>
        [Option("fixedcrl", Separator = ',', HelpText = "Загрузить и установить CRL из заданного списка адресов через запятую.")]
        public IList<string> FixedCrlAddress { get; set; }

        [Option("incrlfolder", HelpText = "Входящая папка CRL для копирования в папку OCSP (по умолчанию tmp).")]
        public string InCrlFolder { get; set; }

        [Option("ocspfolder", HelpText = "Папка OCSP, в которую копируются действующие CRL.")]
        public string OCSPFolder { get; set; }
    }
}
