/*
 * Runs Program.Main end to end with argument arrays and checks exit codes, certificate store
 * contents, stored CRLs and log text. The static constructor runs once: it wipes Root, points
 * XDG_CONFIG_HOME and CRYPT32_STORE under it, and starts an HttpListener that serves files from
 * the Data folder. xUnit builds a new instance for each test, and the instance constructor empties
 * the Trust, Ca, CRL store and tmp folders, so results from one test do not leak into the next.
 * Run appends --noconsole, Log joins the log files found in Tmp, and StoredCrls maps stored CRL
 * files back to Data names by content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace SOLLATRA.TslTool.Tests
{
    /// <summary>
    /// Each job of TslTool run through Program, with its own stores (XDG_CONFIG_HOME, CRYPT32_STORE)
    /// and the TSL, CRL and head CA addresses served by an HttpListener on 127.0.0.1.
    /// </summary>
    public class TslToolTests
    {
        /// <summary>
        /// Used both as the listener prefix and as the base of the URLs passed to --url and
        /// --fixedcrl.
        /// </summary>
        private const string Url = "http://127.0.0.1:18180";
        private const string Root = "/tmp/TslToolTests";
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        /// <summary>
        /// Mono keeps the CurrentUser X509Store folders under this path once XDG_CONFIG_HOME points
        /// at Root/xdg.
        /// </summary>
        private static readonly string Certs = Path.Combine(Root, "xdg", ".mono", "certs");
        private static readonly string CrlStore = Path.Combine(Root, "crl");
        /// <summary>
        /// Assertions look here for the downloaded TSL.xml, the downloaded *.crl files and the
        /// log_*.txt files.
        /// </summary>
        private static readonly string Tmp = Path.Combine(Root, "tmp");
        private static readonly string Tsl = Path.Combine(Data, "tsl.xml");

        /// <summary>
        /// The environment variables must be set before any test opens a store or calls Program.
        /// </summary>
        static TslToolTests()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }

            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "xdg"));
            Environment.SetEnvironmentVariable("CRYPT32_STORE", CrlStore);

            var listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The loop never exits; GetContext blocks until a request arrives, so the listener
            // serves for the whole test run.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // For example, /ca1.crl maps to Data/ca1.crl; a missing file yields a 404 with
                    // an empty body.
                    var file = Path.Combine(Data, context.Request.Url.AbsolutePath.TrimStart('/'));
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }

                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Trust is the folder behind the Root store, so clearing it resets the installed root
        /// certificates as well.
        /// </summary>
        public TslToolTests()
        {
            foreach (var folder in new[] { Path.Combine(Certs, "Trust"), Path.Combine(Certs, "Ca"), CrlStore, Tmp })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Directory.CreateDirectory(folder);
            }
        }

        [Fact]
        public void CommandLine_HelpUnknownOptionAndBadValue()
        {
            // --help exits with 0, while an unknown option and a --crlremovefrom value outside the
            // accepted ones exit with 1.
            Assert.Equal(0, Program.Main(new[] { "--help" }));
            Assert.Equal(1, Program.Main(new[] { "--bogus" }));
            Assert.Equal(1, Run("--file", Tsl, "--crlremovefrom", "Nowhere"));
        }

        [Fact]
        public void LoadTsl_MissingFileAndMalformedUrlAreReported()
        {
            var missing = Path.Combine(Root, "missing.xml");
            Assert.Equal(1, Run("--file", missing));
            Assert.Contains("Файл [" + missing + "] не существует.", Log);

            Assert.Equal(1, Run("--url", "not a url"));
            Assert.Contains("Не верный формат URL адреса для загрузки TSL: [not a url]", Log);
        }

        [Fact]
        public void InstallsRootAndCaCertificates_SkippingExpired()
        {
            // Four CA certificates are expected in the TSL: three are installed, the expired one
            // is skipped, and the count logged is three.
            Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--castorages", "Ca"));

            Assert.Equal(new[] { "CN=Test Root" }, Subjects("Root", StoreLocation.CurrentUser));
            Assert.Equal(new[] { "CN=Test CA 1", "CN=Test CA 2", "CN=Test Unknown CA" }, Subjects("Ca", StoreLocation.CurrentUser));
            Assert.Contains("Сертификат истек: [CN=Test Expired CA]", Log);
            Assert.Contains("Обработано 3 сертификатов.", Log);
        }

        [Fact]
        public void OnlyValidCa_SkipsCaWithoutAccreditation()
        {
            Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--skiproot", "--onlyvalidca"));

            Assert.Equal(new[] { "CN=Test CA 1", "CN=Test CA 2" }, Subjects("Ca", StoreLocation.CurrentUser));
            Assert.Contains("Установка сертификатов УЦ наименование: [УЦ Три] пропускается", Log);
        }

        [Fact]
        public void Url_LoadsTslAndInstallsCrlsThatHaveNotExpired()
        {
            // Four CRLs are downloaded into Tmp, but only three reach the store because one has
            // expired.
            Assert.Equal(0, Run("--url", Url + "/tsl.xml", "--skiproot", "--skipcerts", "--threads", "2"));

            Assert.True(File.Exists(Path.Combine(Tmp, "TSL.xml")));
            Assert.Equal(4, Directory.GetFiles(Tmp, "*.crl").Length);
            Assert.Equal(new[] { "ca1.crl", "ca2.crl", "unknown.crl" }, StoredCrls());
            Assert.Contains("Срок действия CRL истёк.", Log);
        }

        [Fact]
        public void OnlyDownloadCrl_KeepsFilesWithoutInstalling()
        {
            // The four CRLs stay in Tmp and the store stays empty.
            Assert.Equal(0, Run("--file", Tsl, "--skiproot", "--skipcerts", "--onlydownloadcrl"));

            Assert.Equal(4, Directory.GetFiles(Tmp, "*.crl").Length);
            Assert.Empty(StoredCrls());
        }

        [Fact]
        public void ForceInstallCrl_InstallsCrlsOfConfiguredCa()
        {
            Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--skiproot", "--skipcerts", "--forceinstallcrl"));

            Assert.Equal(new[] { "ca2.crl" }, StoredCrls());
        }

        [Fact]
        public void FixedCrl_InstallsCrlsOfFixedList()
        {
            Assert.Equal(0, Run("--file", Tsl, "--skiproot", "--skipcerts", "--fixedcrl", Url + "/ca1.crl"));

            Assert.Equal(new[] { "ca1.crl" }, StoredCrls());
        }

        [Fact]
        public void InstallCrlFromFolder_InstallsEveryCrl_AndReportsFolderWithout()
        {
            var folder = CrlFolder("ca1.crl", "ca2.crl");
            // This job works without any TSL; every CRL in the folder goes into the store.
            Assert.Equal(0, Run("--installcrlfromfolder", folder));
            Assert.Equal(new[] { "ca1.crl", "ca2.crl" }, StoredCrls());

            var empty = CrlFolder();
            Assert.Equal(0, Run("--installcrlfromfolder", empty));
            Assert.Contains("В каталоге [" + empty + "] не найдено CRL", Log);
        }

        [Fact]
        public void RemoveOutOfDateCrl_FromFolderAndStore()
        {
            var folder = CrlFolder("ca1.crl", "expired.crl");
            // expired.crl is removed from both the folder and the store, and ca1.crl stays in
            // each.
            Assert.Equal(0, Run("--installcrlfromfolder", folder, "--removeoutofdatecrl", "--crlremovefrom", "FolderAndStore"));

            Assert.Equal(new[] { "ca1.crl" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Equal(new[] { "ca1.crl" }, StoredCrls());
        }

        [Fact]
        public void RemoveOutOfDateCert_FindsExpiredCertificate()
        {
            // The expired certificate is placed in the Ca store directly, so the run has something
            // to find.
            var store = new X509Store("Ca", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(Path.Combine(Data, "expired.cer")));
            store.Close();

            Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--skiproot", "--skipcerts", "--removeoutofdatecert"));

            Assert.Contains("Будет удалён сертификат [CN=Test Expired CA]", Log);
            // The crypt32 stand-in cannot reach Mono's managed stores, so the deletion is refused and logged.
            Assert.Contains("Не удалось удалить сертификат из хранилища", Log);
        }

        [Fact]
        public void OcspFolder_GetsOnlyValidCrlsOfKnownIssuers()
        {
            // These machine stores live outside Root and are never wiped, so the files present
            // beforehand are recorded and only new ones are deleted in finally.
            var machineStores = new[] { "/usr/share/.mono/certs/Ca", "/usr/share/.mono/certs/Trust" };
            var before = machineStores.SelectMany(x => Directory.CreateDirectory(x).GetFiles()).Select(x => x.FullName).ToList();
            try
            {
                Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--onlyvalidca", "--localmachine"));
                // The DER root certificate is wrapped as PEM for cert-sync, which adds it to the
                // user Trust store as well.
                File.WriteAllText(Path.Combine(Root, "root.pem"), "-----BEGIN CERTIFICATE-----\n" +
                    Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, "root.cer")), Base64FormattingOptions.InsertLineBreaks) +
                    "\n-----END CERTIFICATE-----\n");
                Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user " + Path.Combine(Root, "root.pem")) { UseShellExecute = false }).WaitForExit();

                // old.crl is written with zero bytes. Afterwards the folder holds only ca1.crl and
                // ca2.crl: old.crl is gone, ca2.crl is copied in, and expired.crl, unknown.crl and
                // impostor.crl are rejected with the logged reasons.
                var ocsp = CrlFolder("old.crl", "ca1.crl");
                var incoming = CrlFolder("ca1.crl", "ca2.crl", "expired.crl", "unknown.crl", "impostor.crl");
                Assert.Equal(0, Run("--ocspfolder", ocsp, "--incrlfolder", incoming));

                Assert.Equal(new[] { "ca1.crl", "ca2.crl" }, Directory.GetFiles(ocsp).Select(Path.GetFileName).OrderBy(x => x));
                Assert.Contains("Издатель Test Unknown CA CRL " + incoming + "/unknown.crl не найден ни в одном хранилище.", Log);
                Assert.Contains("Не найдено совпадение издателя по Идентификатору ключа центра сертификатов.", Log);
                Assert.Contains("Срок действия CRL истёк. " + incoming + "/expired.crl.", Log);
            }
            finally
            {
                foreach (var file in machineStores.SelectMany(Directory.GetFiles).Except(before))
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void Logging_NoLogAndOtherStores()
        {
            Directory.CreateDirectory(Path.Combine(Certs, "My"));
            // The root certificate lands in My instead of Root, and --nolog leaves Tmp without any
            // log file.
            Assert.Equal(0, Run("--file", Tsl, "--skipcrl", "--skipcerts", "--storages", "My", "--nolog"));

            Assert.Equal(new[] { "CN=Test Root" }, Subjects("My", StoreLocation.CurrentUser));
            Assert.Empty(Directory.GetFiles(Tmp, "log_*.txt"));
        }

        /// <summary>
        /// Adds --noconsole to every call; the direct Main calls in the command-line test do not go
        /// through here.
        /// </summary>
        private int Run(params string[] args)
        {
            return Program.Main(args.Concat(new[] { "--noconsole" }).ToArray());
        }

        /// <summary>
        /// Joins every log file in Tmp in whatever order GetFiles returns them, which is enough
        /// because the tests only use Contains.
        /// </summary>
        private static string Log => string.Concat(Directory.GetFiles(Tmp, "log_*.txt").Select(File.ReadAllText));

        private static string CrlFolder(params string[] names)
        {
            // A new Guid folder keeps each call apart, since the instance constructor does not
            // clear these folders.
            var folder = Path.Combine(Root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            foreach (var name in names)
            {
                // old.crl is the only name not copied from Data; it gets an empty file.
                File.WriteAllBytes(Path.Combine(folder, name), name == "old.crl" ? new byte[0] : File.ReadAllBytes(Path.Combine(Data, name)));
            }

            return folder;
        }

        private static string[] Subjects(string name, StoreLocation location)
        {
            var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadOnly);
            // Subjects are sorted so the comparisons do not depend on store order; an empty store
            // gives an empty array.
            var subjects = store.Certificates.Cast<X509Certificate2>().Select(x => x.Subject).OrderBy(x => x).ToArray();
            store.Close();
            return subjects;
        }

        /// <summary>
        /// Names of the test CRLs that stand in the crypt32 stand-in's store
        /// </summary>
        private static string[] StoredCrls()
        {
            // Matching is by bytes because stored file names need not match the source names; a
            // Data CRL counts when any stored file is byte-identical to it.
            var stored = Directory.GetFiles(CrlStore).Select(File.ReadAllBytes).ToList();
            return Directory.GetFiles(Data, "*.crl").Where(x => stored.Any(s => s.SequenceEqual(File.ReadAllBytes(x))))
                .Select(Path.GetFileName).OrderBy(x => x).ToArray();
        }
    }
}
