/*
 * Installs certificates and certificate revocation lists (CRLs) for the certificate authorities
 * described in a TSL XML document into Windows certificate stores, and keeps those stores and a
 * folder of CRL files pruned. The constructor resolves the temp folder, log file and file-naming
 * options from appSettings. LoadTSL fills xmlFile, and GetCrlUrls and GetCertificates deserialize
 * it, so LoadTSL must run first for InstallCaCertificates, LoadAndInstallAllCrl and
 * LoadAndInstallSpecialCrl. CRL downloads run as parallel tasks that share the temp folder, the
 * store handles they open, and the log file, which LogMessage appends to under the syncRoot lock.
 * Native CryptoAPI calls parse, add and delete CRLs and read issuer names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SOLLATRA.TslTool
{
	/// <summary>
	/// TSL Wrapper
	/// </summary>
	internal class TslWrapper
	{
		/// <summary>
		/// Chooses how LoadTSL reads settings.Data: File treats it as a local path, Url treats it
		/// as an absolute URL fetched by the XML reader.
		/// </summary>
		internal enum WrapperMode
		{
			File = 0,
			Url = 1
		}

		/// <summary>
		/// Keys looked up in appSettings; ForceCrlForCA names the key holding a '|'-separated list
		/// of CA names used by LoadAndInstallSpecialCrl.
		/// </summary>
		private const string rootCaUrlParamName = "RootCaUrl";
		private const string tempFolderParamName = "TempFolder";
		private const string loaderTimeoutParamName = "LoaderTimeout";
		private const string logFileParamName = "LogFile";
		private const string forceCrlForCA = "ForceCrlForCA";
		private const string addTimeToFilenameParamName = "AddTimeToFilename";
		/// <summary>
		/// Passed to CertAddCRLContextToStore so that a CRL already present in the store is
		/// replaced by the newly loaded one rather than causing a failure.
		/// </summary>
		private const uint crlStoreAddReplaceExisting = (uint)CrlAddDisposition.CERT_STORE_ADD_REPLACE_EXISTING;
		/// <summary>
		/// Encoding type and structure type passed to both CryptDecodeObject calls in
		/// CertNameToString.
		/// </summary>
		private const uint certEncodingType = (uint)CertEncoding.ANY;
		private const uint x509UnicodeName = 20;
		/// <summary>
		/// Null until LoadTSL loads a document; a skipped load leaves it unset.
		/// </summary>
		private XDocument xmlFile;
		private readonly WrapperSettings settings;
		private readonly string tempFolder;
		private readonly string logFileName;
		/// <summary>
		/// Lock object for LogMessage, needed because CRL download tasks log from several threads
		/// at once.
		/// </summary>
		private object syncRoot = new object();
		private readonly int downloadTimeOut = 10;
		/// <summary>
		/// Defaults to true; decides whether LoadAndInstallCrl appends the current time to each
		/// downloaded CRL file name.
		/// </summary>
		private readonly bool addTimeToFilename = true;

		/// <summary>
		/// Resolves the temp folder before the log file name, because the default log file is
		/// placed inside that folder.
		/// </summary>
		public TslWrapper(WrapperSettings settings)
		{
			this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

			// An empty TempFolder setting falls back to a "tmp" folder next to the executing
			// assembly.
			tempFolder = ConfigurationManager.AppSettings[tempFolderParamName];

			if (string.IsNullOrEmpty(tempFolder))
			{
				var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				tempFolder = Path.Combine(assemblyPath, "tmp");
			}

			// The folder is created here because later downloads, the saved TSL copy and the
			// default log file all write into it.
			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}

			var strDownloadTimeOut = ConfigurationManager.AppSettings[loaderTimeoutParamName];
			if (!string.IsNullOrEmpty(strDownloadTimeOut))
			{
				// A non-integer value stops construction with an ArgumentException; for example
				// "ten" throws, while "30" sets the field to 30.
				if (!int.TryParse(strDownloadTimeOut, out downloadTimeOut))
				{
					throw new ArgumentException("Некорректно задано значение тайм-аута загрузки файлов: [" + strDownloadTimeOut + "]. Параметр конфигурации [LoaderTimeout]");
				}
			}

			logFileName = ConfigurationManager.AppSettings[logFileParamName];
			if (string.IsNullOrEmpty(logFileName))
			{
				// The default log name uses the local time in dd-MM-yy-hh-mm-ss form;
				// SanitizeFileName strips any characters that are not allowed in file names.
				logFileName = Path.Combine(tempFolder, SanitizeFileName("log_" + DateTime.Now.ToString("dd-MM-yy-hh-mm-ss") + ".txt"));
			}

			var strAddTime = ConfigurationManager.AppSettings[addTimeToFilenameParamName];
			if (!string.IsNullOrEmpty(strAddTime))
			{
				// TryParse leaves false in the field when it fails, so the explicit reset keeps
				// true as the default for values such as "yes".
				if (!bool.TryParse(strAddTime, out addTimeToFilename))
				{
					addTimeToFilename = true;
				}
			}
		}

		/// <summary>
		/// Загрузить TSL.
		/// </summary>
		public void LoadTSL()
		{
			// Writes a sortable timestamp as a marker for the start of each run in the log.
			LogMessage(DateTime.Now.ToString("s"), EventLevel.Info);
			// With SkipTslLoad the document is not read, so xmlFile keeps its previous value.
			if (settings.SkipTslLoad)
			{
				LogMessage("Пропуск загрузки TSL, т.к. будет произведена установка CRL из папки", EventLevel.Info);
			}
			else
			{
				LogMessage("Загрузка TSL...", EventLevel.Info);
				switch (settings.Mode)
				{
					case WrapperMode.File:
						if (string.IsNullOrEmpty(settings.Data))
						{
							throw new ArgumentException("Не задан путь к файлу TSL.");
						}

						if (!File.Exists(settings.Data))
						{
							throw new ArgumentException("Файл [" + settings.Data + "] не существует.");
						}

						// File mode parses the TSL from disk; the path was checked above, so a
						// missing file reports the path instead of raising an I/O error.
						using (var reader = XmlReader.Create(new FileStream(settings.Data, FileMode.Open, FileAccess.Read)))
						{
							xmlFile = XDocument.Load(reader);
						}

						break;
					case WrapperMode.Url:
						if (string.IsNullOrEmpty(settings.Data))
						{
							throw new ArgumentException("Не задан URL адрес для загрузки TSL.");
						}

						if (!Uri.IsWellFormedUriString(settings.Data, UriKind.Absolute))
						{
							throw new ArgumentException("Не верный формат URL адреса для загрузки TSL: [" + settings.Data + "]");
						}

						// Url mode lets XmlTextReader fetch the URL itself; a null XmlResolver
						// stops external DTDs and entities from being resolved.
						using (var reader = new XmlTextReader(settings.Data))
						{
							reader.XmlResolver = null;
							xmlFile = XDocument.Load(reader);
							// Saves a copy of the downloaded TSL as TSL.xml in the temp folder,
							// overwriting the copy from any earlier run.
							xmlFile.Save(Path.Combine(tempFolder, "TSL.xml"));
						}

						break;
					default:
						// Reached only for an enum value outside File and Url, for example one
						// cast from an integer.
						throw new InvalidOperationException($"Неопознанный режим загрузки TSL: [{settings.Mode}]");
				}

				LogMessage("TSL успешно загружен.", EventLevel.Info);
			}
		}

		/// <summary>
		/// Установить все crl из указанной папки
		/// </summary>
		public void InstallAllCrlFromFolder()
		{
			// Installs every *.crl file from InstallCrlFromFolder into every CA store; a missing
			// folder or a folder with no CRLs is logged and returns without opening any store.
			LogMessage("Начало установки CRL из папки", EventLevel.Info);
			if (!Directory.Exists(settings.InstallCrlFromFolder))
			{
				LogMessage("Путь [" + settings.InstallCrlFromFolder + "] не существует", EventLevel.Error);
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("Путь [" + settings.InstallCrlFromFolder + "] не существует");
				}

				return;
			}

			// Only the top level of the folder is searched; subfolders are ignored.
			var crlFileList = Directory.GetFiles(settings.InstallCrlFromFolder, "*.crl", SearchOption.TopDirectoryOnly);
			if (crlFileList == null || crlFileList.Length == 0)
			{
				LogMessage("В каталоге [" + settings.InstallCrlFromFolder + "] не найдено CRL", EventLevel.Error);
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("В каталоге [" + settings.InstallCrlFromFolder + "] не найдено CRL");
				}

				return;
			}

			if (!settings.DisableConsoleOutput)
			{
				Console.WriteLine($"В каталоге [{settings.InstallCrlFromFolder}] найдено {crlFileList.Length} CRL");
			}

			// Each store receives every file, so 2 stores and 10 files give 20 add attempts.
			foreach (string store in settings.CaStoreList)
			{
				LogMessage("Установка CRL в хранилище [" + store + "]", EventLevel.Info);
				var storeInstance = new X509Store(store, settings.Location);
				// OpenExistingOnly makes an unknown store name throw here instead of creating the
				// store; this exception is not caught in the loop.
				storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
				foreach (var crlFile in crlFileList)
				{
					try
					{
						LogMessage("Установка CRL из файла [" + crlFile + "]", EventLevel.Info);
						// The true argument loads the CRL from the file path given.
						using (var crl = new SafeCrlContextHandle(crlFile, true))
						{
							if (!NativeCryptography.CertAddCRLContextToStore(
								storeInstance.StoreHandle,
								crl,
								crlStoreAddReplaceExisting,
								IntPtr.Zero))
							{
								// The parameterless Win32Exception picks up the last Win32 error
								// set by the failed native call.
								throw new Win32Exception();
							}
						}
					}
					catch (Exception ex)
					{
						// A failure is logged per file, so one bad or unreadable CRL does not stop
						// the remaining files or stores.
						LogMessage(GetErrorMessage(ex), EventLevel.Error);
						LogMessage("Не удалось установить список отзыва в хранилище. Пропущено...", EventLevel.Error);
					}
				}

				storeInstance.Close();
			}
		}

		/// <summary>
		/// Удалить все истекшие сертификаты подчинённых УЦ из хранилищ
		/// </summary>
		public void RemoveOutOfDateCerts()
		{
			// Expired certificates are collected in a first pass and deleted in a second, so
			// nothing is removed from the store while its certificates are still being walked.
			foreach (string store in settings.CaStoreList)
			{
				LogMessage("Начало удаление сертификатов Подчинённых УЦ с истёкшим сроком действияиз хранилища " + store, EventLevel.Info);
				var storeInstance = new X509Store(store, settings.Location);
				storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
				var outdatedCerts = new X509Certificate2Collection();
				foreach (var itemcert in storeInstance.Certificates)
				{
					// NotAfter and DateTime.Now are both local time, so the comparison needs no
					// time-zone conversion.
					if (itemcert.NotAfter < DateTime.Now)
					{
						outdatedCerts.Add(itemcert);
						LogMessage("Будет удалён сертификат [" + itemcert.Subject + "] издателя " + itemcert.Issuer +
							" [сертийный номер " + itemcert.SerialNumber + "; отпечаток " + itemcert.Thumbprint +
							"]из хранилища " + store, EventLevel.Info);
					}
				}

				if (!settings.DisableConsoleOutput)
				{
					// The Certificates property is read again here, giving the count of everything
					// that was scanned, expired or not.
					Console.WriteLine($"Просмотрено {storeInstance.Certificates.Count} сертификатов. Требуется удалить: {outdatedCerts.Count}");
				}

				foreach (var itemcert in outdatedCerts)
				{
					// CertDeleteCertificateFromStore frees the context passed to it, so a
					// duplicate is passed and the handle owned by itemcert stays valid.
					if (!NativeCryptography.CertDeleteCertificateFromStore(NativeCryptography.CertDuplicateCertificateContext(itemcert.Handle)))
						LogMessage("Не удалось удалить сертификат из хранилища", EventLevel.Error);
				}
				storeInstance.Close();
			}
		}

		/// <summary>
		/// Удалить все устаревшие crl из папки и/или хранилищ
		/// </summary>
		public void RemoveOutOfDateCrl(RemoveFromType removeFrom)
		{
			// Works in InstallCrlFromFolder when it is set, otherwise in the temp folder where
			// downloaded CRLs are placed.
			var workDir = string.IsNullOrEmpty(settings.InstallCrlFromFolder) ? tempFolder : settings.InstallCrlFromFolder;
			LogMessage("Удаление истекших CRL из папки " + workDir + ", режим удаления: " + removeFrom.ToString(), EventLevel.Info);
			if (!settings.DisableConsoleOutput)
			{
				Console.WriteLine("Удаление истекших CRL из папки " + workDir);
				if (removeFrom == RemoveFromType.Folder) Console.WriteLine("CRL будут удалены только из папки.");
				if (removeFrom == RemoveFromType.Store) Console.WriteLine("CRL будут удалены только из хранилища.");
				if (removeFrom == RemoveFromType.FolderAndStore) Console.WriteLine("CRL будут удалены из папки и хранилища.");
			}

			// A missing work folder makes GetFiles throw, which this method does not catch.
			var crlFileList = Directory.GetFiles(workDir, "*.crl", SearchOption.TopDirectoryOnly);
			if (crlFileList == null || crlFileList.Length == 0)
			{
				LogMessage("В указанном каталоге отсутстуют CRL", EventLevel.Info);
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("В указанном каталоге отсутстуют CRL");
				}
			}
			else
			{
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine($"Найдено {crlFileList.Length} файлов.");
				}

				// The folder pass deletes a file only when its NextUpdate time has passed;
				// fileCount counts deleted files and also numbers the log lines.
				if (removeFrom == RemoveFromType.Folder || removeFrom == RemoveFromType.FolderAndStore)
				{
					var fileCount = 0;
					foreach (var crlFile in crlFileList)
					{
						try
						{
							bool delete = false;
							using (var crl = new SafeCrlContextHandle(crlFile, true))
							{
								var pcc = Marshal.PtrToStructure<CRL_CONTEXT>(crl.DangerousGetHandle());
								var pci = Marshal.PtrToStructure<CRL_INFO>(pcc.pCrlInfo);
								// NextUpdate is a FILETIME value; a zero value converts to the
								// FILETIME epoch, which is earlier than now, so such a CRL counts
								// as expired and is deleted.
								var date = DateTime.FromFileTimeUtc(pci.NextUpdate);
								if (date < DateTime.UtcNow)
								{
									delete = true;
									fileCount++;
								}

								if (delete)
								{
									LogMessage($"{fileCount}: Удаление файла {crlFile}", EventLevel.Info);
									File.Delete(crlFile);
								}
							}
						}
						catch (Exception ex)
						{
							// A file that cannot be parsed is logged and kept; the count in the
							// message is the number deleted so far, not the index of this file.
							LogMessage(GetErrorMessage(ex), EventLevel.Error);
							LogMessage($"{fileCount}: Не удалось прочитать файл {crlFile}", EventLevel.Error);
						}
					}

					if (!settings.DisableConsoleOutput)
					{
						Console.WriteLine($"Удалено {fileCount} из {crlFileList.Length} файлов.");
					}
				}

			}
			
			// The store pass sits outside the file check, so it runs even when the folder holds no
			// CRL files.
			if (removeFrom == RemoveFromType.Store || removeFrom == RemoveFromType.FolderAndStore)
			{
				foreach (var store in settings.CaStoreList)
				{
					LogMessage("Начало удаление CRL с истёкшим сроком действияиз хранилища " + store, EventLevel.Info);
					var storeInstance = new X509Store(store, settings.Location);
					storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
					var deleteList = new List<SafeCrlContextHandle>();

					var CRLsTotalInStore = 0;
					IntPtr pCrlContext = IntPtr.Zero;
					// CertEnumCRLsInStore returns the first CRL for a zero previous context and
					// the next one otherwise, freeing the previous context; zero marks the end.
					pCrlContext = NativeCryptography.CertEnumCRLsInStore(storeInstance.StoreHandle, pCrlContext);
					while (pCrlContext != IntPtr.Zero)
					{
						using (var safeCrl = new SafeCrlContextHandle(pCrlContext, false))
						{
							try
							{
								CRLsTotalInStore++;
								var pcc = Marshal.PtrToStructure<CRL_CONTEXT>(safeCrl.DangerousGetHandle());
								var pci = Marshal.PtrToStructure<CRL_INFO>(pcc.pCrlInfo);
								var date = DateTime.FromFileTimeUtc(pci.NextUpdate);
								if (date < DateTime.UtcNow)
								{
									// Expired CRLs are duplicated because the enumeration frees
									// the current context on its next call; the duplicates keep
									// them alive for deletion after the loop.
									var dupContext = NativeCryptography.CertDuplicateCRLContext(safeCrl);
									deleteList.Add(dupContext);
								}

							}
							catch (Exception)
							{
								// An exception stops the enumeration, so the context it would have
								// freed on its next call is freed here before rethrowing.
								NativeCryptography.CertFreeCRLContext(pCrlContext);
								throw;
							}
						}

						pCrlContext = NativeCryptography.CertEnumCRLsInStore(storeInstance.StoreHandle, pCrlContext);
					}


					LogMessage($"Просмотрено {CRLsTotalInStore} CRL. Требуется удалить: {deleteList.Count}", EventLevel.Info);
					if (!settings.DisableConsoleOutput)
					{
						Console.WriteLine($"Просмотрено {CRLsTotalInStore} CRL. Требуется удалить: {deleteList.Count}");
					}

					// Deletion is deferred until enumeration has finished, so the store is not
					// changed while it is being walked.
					foreach (var delcrlContext in deleteList)
					{
						using (delcrlContext)
						{
							if (!NativeCryptography.CertDeleteCRLFromStore(delcrlContext))
							{
								LogMessage("Не удалось удалить CRL из хранилища", EventLevel.Error);
							}
							// CertDeleteCRLFromStore frees the context it receives, even when it
							// fails, so the handle is marked invalid to stop the SafeHandle from
							// freeing it a second time on dispose.
							delcrlContext.SetHandleAsInvalid();
						}
					}

					storeInstance.Close();
					LogMessage("Удаление CRL с истёкшим сроком действия завершено", EventLevel.Info);
				}
			}
		}

		/// <summary>
		/// Clears old CRL files from the temp folder, gathers CRL addresses for all CAs in the TSL,
		/// and downloads and installs them on ThreadsCount parallel tasks.
		/// </summary>
		public void LoadAndInstallAllCrl()
		{
			LogMessage("Начало загрузки и установки CRL", EventLevel.Info);

			// Clear TMP dir
			var crls = Directory.GetFiles(tempFolder, "*.crl", SearchOption.TopDirectoryOnly);
			LogMessage($"Удаление всех CRL ({crls.Length}) из папки {tempFolder}", EventLevel.Info);
			foreach (var crlFile in crls)
			{
				File.Delete(crlFile);
			}

			// Round-robin split by position: with 5 CAs and ThreadsCount 2 the indexes are
			// 0,1,0,1,0, giving groups {CA0,CA2,CA4} and {CA1,CA3}. A ThreadsCount of zero makes
			// the modulo throw.
			var crlDict = GetCrlUrls()
				.Select((pair, index) => new { pair, index = index % settings.ThreadsCount })
				.GroupBy(a => a.index, a => a.pair)
				.Select(g => g.ToDictionary(y => y.Key, y => y.Value));

			// With no addresses the array is empty, no task starts, and WaitAll returns at once.
			var crlDictArray = crlDict.ToArray();

			LogMessage($"Загрузка CRL в {crlDictArray.Length} потоков", EventLevel.Info);
			var taskArray = new Task[crlDictArray.Length];
			for (int i = 0; i < crlDictArray.Length; i++)
			{
				// Copying the group into a local inside the loop gives each lambda its own group;
				// capturing i would let tasks read a later or out-of-range index.
				var crlList = crlDictArray[i];
				taskArray[i] = Task.Factory.StartNew(() => LoadAndInstallCrlFromUrlList(crlList));
			}

			// Blocks until every group is done; an exception inside any task comes back wrapped in
			// an AggregateException.
			Task.WaitAll(taskArray);
			LogMessage("Конец загрузки и установки CRL", EventLevel.Info);
		}

		public void LoadAndInstallCrlFromFixedList()
		{
			// All fixed addresses go under one key and run on the calling thread, so the files are
			// named fixedCRLList_0, fixedCRLList_1 and so on.
			LoadAndInstallCrlFromUrlList(new Dictionary<string, List<string>>()
			{ { "fixedCRLList", new List<string>(settings.FixedCrlAddress) } });
		}

		public void LoadAndInstallSpecialCrl()
		{
			LogMessage("Начало загрузки и установки CRL из выделенного списка УЦ", EventLevel.Info);

			// The setting lists CA names separated by '|'; each name is matched against the TSL by
			// GetCrlUrls.
			var ucList = ConfigurationManager.AppSettings[forceCrlForCA];
			if (string.IsNullOrEmpty(ucList))
			{
				LogMessage("Список выделенных УЦ пуст", EventLevel.Info);
				return;
			}

			var allCA = ucList.Split('|');
			if (allCA == null || allCA.Length == 0)
			{
				LogMessage("Не удалось разобрать значение параметра ForceCrlForCA конфигурации: " + ucList, EventLevel.Error);
				return;
			}

			var crlListForCA = new Dictionary<string, List<string>>();

			// Read all special CA
			foreach (var ca in allCA)
			{
				LogMessage("Получение списка адресов CRL для УЦ " + ca, EventLevel.Info);
				// Each lookup deserializes the whole TSL again and matches the name
				// case-insensitively using the current culture.
				var crl = GetCrlUrls(ca);
				if (crl == null || crl.Count == 0)
				{
					LogMessage("Адреса загрузки CRL для УЦ " + ca + " не найдены", EventLevel.Error);
				}
				else
				{
					foreach (var pair in crl)
					{
						// When a CA name appears twice in the setting, its first set of addresses
						// is kept and the repeat is logged as an error.
						if (crlListForCA.ContainsKey(pair.Key))
						{
							LogMessage("УЦ " + ca + " уже был добавлен в список выделенных УЦ", EventLevel.Error);
						}
						else
						{
							crlListForCA.Add(pair.Key, pair.Value);
						}
					}
				}
			}

			// The same round-robin split as LoadAndInstallAllCrl, with each pair's position found
			// by IndexOf in a fresh list of the dictionary.
			var crlDict = from pair in crlListForCA
						  select new { pair, index = crlListForCA.ToList().IndexOf(pair) } into a
						  group a.pair by a.index % settings.ThreadsCount into g
						  select g.ToDictionary(y => y.Key, y => y.Value);

			var crlDictArray = crlDict.ToArray();

			LogMessage($"Загрузка CRL в {crlDictArray.Length} потоков", EventLevel.Info);
			var taskArray = new Task[crlDictArray.Length];
			for (int i = 0; i < crlDictArray.Length; i++)
			{
				var crlList = crlDictArray[i];
				taskArray[i] = Task.Factory.StartNew(() => LoadAndInstallCrlFromUrlList(crlList));
			}

			Task.WaitAll(taskArray);
			LogMessage("Конец загрузки и установки CRL", EventLevel.Info);
		}

		/// <summary>
		/// Получить адреса для скачивания списков отзыва подчинённых УЦ
		/// </summary>
		/// <param name="caName">Наименование УЦ. Если не указано, то возвращает адреса для всех УЦ</param>
		/// <returns>Список адрессов для скачивания</returns>
		private Dictionary<string, List<string>> GetCrlUrls(string caName = null)
		{
			// Saves the loaded XDocument into memory and deserializes it into the typed TSL model,
			// so xmlFile must already be loaded.
			var serializer = new XmlSerializer(typeof(АккредитованныеУдостоверяющиеЦентры));
			АккредитованныеУдостоверяющиеЦентры ac;
			using (var ms = new MemoryStream())
			{
				xmlFile.Save(ms);
				ms.Seek(0, SeekOrigin.Begin);
				ac = (АккредитованныеУдостоверяющиеЦентры)serializer.Deserialize(ms);
			}

			// Проходим по всем узлам УЦ
			var counter = 0;
			var totalCount = 0;
			var rv = new Dictionary<string, List<string>>();
			// Builds a map from CA name to all of its CRL addresses, merged across every
			// hardware-software complex and every authorized-person key.
			foreach (var ca in ac.УдостоверяющийЦентр)
			{
				try
				{
					// Если требуется загрузка только аккредитованных УЦ, то игнорируем не аккредитованные
					if (ca.СтатусАккредитации.Статус != СтатусАккредитацииТипСтатус.Действует)
					{
						// A non-active status is always logged, even for CAs that the caName
						// filter skips afterwards; the CA is skipped only when OnlyValidCA is set.
						LogMessage($"Недействительный статус [{ca.СтатусАккредитации.Статус}]. Наименование: [{ca.Название}].", EventLevel.Error);
						if (settings.OnlyValidCA)
						{
							LogMessage("Сбор адресов CRL для УЦ наименование: [" + ca.Название + "] пропускается, так запрошена установка только сертификатов аккредитованныу УЦ.", EventLevel.Error);
							continue;
						}
					}

					// CAs without a name are grouped under "Unknown", so their addresses share one
					// key.
					var name = ca.Название ?? "Unknown";

					// Отбираем только запрошенный УЦ
					if (caName != null)
					{
						if (!name.Equals(caName, StringComparison.CurrentCultureIgnoreCase))
						{
							continue;
						}
					}

					// Проверяем наличие сведений о ПАК
					if (ca.ПрограммноАппаратныеКомплексы == null || ca.ПрограммноАппаратныеКомплексы.Length == 0)
					{
						LogMessage("Отсутствуют сведения о ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
						continue;
					}

					// totalCount counts CAs that reached the address stage; counter counts the
					// addresses collected.
					totalCount++;

					// Проходим по всем узлам ПАК
					foreach (var pak in ca.ПрограммноАппаратныеКомплексы)
					{
						// Проверяем не пустой ли узел
						if (pak.КлючиУполномоченныхЛиц == null || pak.КлючиУполномоченныхЛиц.Length == 0)
						{
							LogMessage("Отсутствуют сведения о Ключах Уполномеченных Лиц в ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
							continue;
						}

						// Проходим по всем Уполномоченным лицам
						foreach (var упл in pak.КлючиУполномоченныхЛиц)
						{
							// Проверяем не пустой ли узел
							if (упл == null || упл.Сертификаты.Length == 0)
							{
								LogMessage("Отсутствуют сертификаты в узле Ключи Уполномеченных Лиц в ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
								continue;
							}

							if (rv.ContainsKey(name))
							{
								// Addresses from later keys of the same CA are appended, so one
								// key holds every address for that CA, duplicates included.
								rv[name].AddRange(упл.АдресаСписковОтзыва);
							}
							else
							{
								rv.Add(name, упл.АдресаСписковОтзыва.ToList<string>());
							}
							counter += упл.АдресаСписковОтзыва.Length;
						}
					}
				}
				catch (Exception ex)
				{
					// A failure inside one CA, such as a missing status or address list, is logged
					// and the loop moves to the next CA; addresses already added for the failing
					// CA stay in the map. The counter is also incremented by this message.
					LogMessage(string.Format("{0}: Не удалось декодировать сертификат. Наименование: [{1}]. ", ++counter, ca.Название) + GetErrorMessage(ex), EventLevel.Error);
				}
			}

			if (!settings.DisableConsoleOutput)
			{
				if (caName != null)
				{
					Console.WriteLine("Собрано {0} адресов загрузки CRL для Удостоверяющего Центра {1}", counter, caName);
				}
				else
				{
					Console.WriteLine("Собрано {0} адресов загрузки CRL для {1} Удостоверяющих Центров", counter, totalCount);
				}
			}
			return rv;
		}

		/// <summary>
		/// Загрузить и установить СОС из списка
		/// </summary>
		/// <param name="crlUrls">Список адреосв загрузки</param>
		private void LoadAndInstallCrlFromUrlList(Dictionary<string, List<string>> crlUrls)
		{
			// For each store, each CA's addresses are downloaded and installed in order, with a
			// per-CA index forming the file name; with two stores every URL is downloaded twice.
			foreach (string store in settings.CaStoreList)
			{
				var storeInstance = new X509Store(store, settings.Location);
				storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
				foreach (var crl in crlUrls)
				{
					int i = 0;
					foreach (var url in crl.Value)
					{
						// The file name base is the CA name plus the address index, for example
						// "CA One" and its second address give "CA One_1".
						LoadAndInstallCrl(storeInstance, url, crl.Key + "_" + i.ToString());
						i++;
					}
				}

				storeInstance.Close();
			}

		}

		/// <summary>
		/// Загрузить и установить корневые сертификаты УЦ из адреса, указанного в файле кофигурации приложения в 
		/// параметре [RootCaUrl]
		/// </summary>
		public void LoadAndInstallRootCertificate()
		{
			// проверка параметра
			if (settings.SkipRoot)
			{
				LogMessage("Пропуск установки корневого сертификата...", EventLevel.Info);
				return;
			}
			LogMessage("Установка корневого сертификата...", EventLevel.Info);
			var caUrlString = ConfigurationManager.AppSettings[rootCaUrlParamName];
			if (string.IsNullOrEmpty(caUrlString))
			{
				throw new ArgumentException("Не задан URL-адрес загрузки сертификата головного УЦ. Параметр кофигурации: [RootCaUrl]");
			}
			// Addresses are separated by ';'; an empty segment left by a trailing ';' fails the
			// format check below and throws.
			var rootUrlArray = caUrlString.Split(';');
			int rootIndex = 1;
			foreach (var caUrl in rootUrlArray)
			{
				// A malformed address throws and stops the loop, while roots from earlier
				// addresses stay installed.
				if (!Uri.IsWellFormedUriString(caUrl, UriKind.Absolute))
				{
					throw new ArgumentException("Не верный формат URL-адрес загрузки сертификата головного УЦ: [" + caUrl + "]Параметр кофигурации: [RootCaUrl]");
				}

				// Загрузка
				var rootCertFileName = Path.Combine(tempFolder, string.Format("RootCa_{0}.cer", rootIndex));
				rootIndex++;
				DownloadFile(caUrl, rootCertFileName);

				// Установка
				var rootCa = new X509Certificate2(File.ReadAllBytes(rootCertFileName));
				foreach (string store in settings.StoreList)
				{
					LogMessage("Установка сертификата головного УЦ в хранилище " + store + "...", EventLevel.Info);
					var storeInstance = new X509Store(store, settings.Location);
					storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
					storeInstance.Add(rootCa);
					storeInstance.Close();
					LogMessage("Завершено.", EventLevel.Info);
				}
			}
		}

		/// <summary>
		/// Установить сертификаты УЦ из TSL
		/// </summary>
		public void InstallCaCertificates()
		{
			// Adds the certificates collected from the TSL to every CA store, skipping any that
			// have expired since they were collected.
			if (settings.SkipCerts)
			{
				LogMessage("Пропуск установки сертификатов в хранилище.", EventLevel.Info);
				return;
			}

			// GetCertificates has already dropped expired certificates and null entries do not
			// come from it, but both are filtered again here.
			var certificates = GetCertificates();
			foreach (string store in settings.CaStoreList)
			{
				LogMessage("Установка сертификатов подчинённых УЦ в хранилище [" + store + "]", EventLevel.Info);
				var storeInstance = new X509Store(store, settings.Location);
				storeInstance.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
				var index = 0;
				foreach (var certificate in certificates.Where(certificate => certificate != null))
				{
					if (certificate.NotAfter < DateTime.Now)
					{
						LogMessage("Сертификат истек и не будет установлен в хранилище в хранилище " + store + "; [" + certificate.Subject +
							"] издателя " + certificate.Issuer + " [сертийный номер " + certificate.SerialNumber +
							"; отпечаток " + certificate.Thumbprint + "]", EventLevel.Info);
					}
					else
					{
						storeInstance.Add(certificate);
						++index;

						// From the second certificate on, the previous progress line is erased so
						// the console shows one updating counter.
						if (index > 1)
						{
							ClearLine();
						}

						if (!settings.DisableConsoleOutput)
						{
							// The total shown is the full list size, while index counts only the
							// certificates actually added to this store.
							Console.WriteLine("Обработано сертификатов: {0}/{1}", index, certificates.Count);
						}
					}
				}

				storeInstance.Close();
				LogMessage($"Обработано {certificates.Count} сертификатов.", EventLevel.Info);
			}
		}

		/// <summary>
		/// Копировать файлы crl в папку OCSP
		/// </summary>
		public void CopyCRLtoOCSPFolder()
		{
			// Copies valid CRLs from the incoming folder into OCSPFolder, then deletes OCSP-folder
			// CRLs that were not written in this run; an empty OCSPFolder means the step is
			// skipped.
			if (string.IsNullOrEmpty(settings.OCSPFolder))
			{
				LogMessage("Пропуск копирования CRL в папку OCSP.", EventLevel.Info);
				return;
			}

			if (!Directory.Exists(settings.OCSPFolder))
			{
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("Каталог " + settings.OCSPFolder + " не существует.");
				}
				LogMessage("Каталог " + settings.OCSPFolder + " не существует.", EventLevel.Error);
				
				return;
			}

			// The incoming folder is InCrlFolder when set, otherwise the temp folder used for
			// downloads.
			string installCrlDir;
			if (string.IsNullOrEmpty(settings.InCrlFolder))
			{
				installCrlDir = tempFolder;
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("Путь к входящему каталогу CRL не задан. Будет использован " + tempFolder);
				}
				LogMessage("Путь к входящему каталогу CRL не задан. Будет использован " + tempFolder, EventLevel.Info);
			}
			else
			{
				if (!Directory.Exists(settings.InCrlFolder))
				{
					if (!settings.DisableConsoleOutput)
					{
						Console.WriteLine("Каталог " + settings.InCrlFolder + " не существует.");
					}
					LogMessage("Каталог " + settings.InCrlFolder + " не существует.", EventLevel.Error);
					return;
				}
				installCrlDir = settings.InCrlFolder;
			}

			var crlFileList = Directory.GetFiles(installCrlDir, "*.crl", SearchOption.TopDirectoryOnly);
			if (crlFileList == null || crlFileList.Length == 0)
			{
				LogMessage("В указанном каталоге отсутстуют CRL", EventLevel.Info);
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine("В указанном каталоге отсутстуют CRL");
				}
			}
			else
			{
				if (!settings.DisableConsoleOutput)
				{
					Console.WriteLine($"Найдено {crlFileList.Length} файлов.");
				}
				LogMessage($"Найдено {crlFileList.Length} файлов.", EventLevel.Info);
			}


			// Читаем хранилища издателей из настроек

			X509Store[] caStorageArray = null;
			// The CA stores are opened read-only in LocalMachine, regardless of settings.Location,
			// and only serve issuer lookups in CheckCrlValidity.
			if (settings.CaStoreList != null && settings.CaStoreList.Count > 0)
			{
				caStorageArray = new X509Store[settings.CaStoreList.Count];

				for (int i = 0; i < settings.CaStoreList.Count; i++)
				{
					caStorageArray[i] = new X509Store(settings.CaStoreList[i], StoreLocation.LocalMachine);
					caStorageArray[i].Open(OpenFlags.ReadOnly);
				}
			}

			// Запоминаем старые файлы crl в папке OCSP

			var oldCrlFiles = Directory.GetFiles(settings.OCSPFolder, "*.crl", SearchOption.TopDirectoryOnly);

			// копирование входящих файлов в OCSP Directory

			LogMessage($"Начало копирования CRL: {crlFileList.Length} файлов", EventLevel.Info);

			var copied = 0;
			var copiedFiles = new List<string>();
			foreach (var srcFile in crlFileList)
			{
				var fn = Path.GetFileName(srcFile);
				var dstFile = Path.Combine(settings.OCSPFolder, fn);

				LogMessage($"Проверка CRL перед копированием {fn}", EventLevel.Info);

				// When no CA stores are configured the array stays null and only the expiry check
				// applies.
				var valid = CheckCrlValidity(srcFile, caStorageArray);
				if (!valid)
				{
					LogMessage($"CRL пропускается {fn}", EventLevel.Info);
					continue;
				}

				try
				{
					// An existing target is replaced by copying to a "new_" file, deleting the
					// target and renaming, so the target is never written in place. A leftover
					// "new_" file makes Copy throw and that CRL is skipped.
					if (File.Exists(dstFile))
					{
						LogMessage($"Перемещение и Копирование из {srcFile} в {dstFile}", EventLevel.Info);
						var tmpFile = Path.Combine(settings.OCSPFolder, "new_" + fn);
						File.Copy(srcFile, tmpFile);
						File.Delete(dstFile);
						File.Move(tmpFile, dstFile);
					}
					else
					{
						LogMessage($"Простое копирование из {srcFile} в {dstFile}", EventLevel.Info);
						File.Copy(srcFile, dstFile);
					}

					copied++;
					// Only successfully written targets are recorded; a skipped or failed CRL is
					// missing from this list, so its older copy in the OCSP folder is removed by
					// the cleanup below.
					copiedFiles.Add(dstFile);
				}
				catch (Exception ex)
				{
					if (!settings.DisableConsoleOutput)
					{
						Console.WriteLine($"Не удалось переместить файл {srcFile}. Ошибка {ex.Message}");
					}
					LogMessage($"Не удалось переместить файл {srcFile}. Ошибка {ex.Message}", EventLevel.Error);
				}
			}

			LogMessage($"Скопированно CRL {copied} из {crlFileList.Length} файлов", EventLevel.Info);

			LogMessage($"Начало удаления предыдущих CRL в папке OCSP {settings.OCSPFolder}: {oldCrlFiles.Length} файлов", EventLevel.Info);

			// Удаление старых файлов crl из папки OCSP Directory

			foreach (var del in oldCrlFiles.Except(copiedFiles, StringComparer.OrdinalIgnoreCase))
			{
				LogMessage($"CRL {del} удаляется", EventLevel.Info);
				File.Delete(del);
			}

			// Закрываем хранилища
			if (caStorageArray != null)
			{
				foreach (var store in caStorageArray)
				{
					store.Close();
				}
			}

			LogMessage($"Проверка CRL в папке OCSP {settings.OCSPFolder} завершена", EventLevel.Info);
			LogMessage($"Завершено успешно.", EventLevel.Info);
		}

		/// <summary>
		/// Проверить crl на просроченность и наличие издателя в хранилище
		/// </summary>
		/// <param name="crlFile">Путь до проверяемого crl</param>
		/// <param name="stores">Список хранилищ, в которых следует найти издателя</param>
		/// <returns></returns>
		private bool CheckCrlValidity(string crlFile, X509Store[] stores = null)
		{
			// Returns false for an expired CRL, an issuer that cannot be found, a key identifier
			// that does not match, or any exception, and true otherwise. A null stores argument
			// checks expiry only.
			try
			{

				using (var crl = new SafeCrlContextHandle(crlFile, true))
				{
					var pcc = Marshal.PtrToStructure<CRL_CONTEXT>(crl.DangerousGetHandle());
					var pci = Marshal.PtrToStructure<CRL_INFO>(pcc.pCrlInfo);

					// Если срок действия CRL уже истёк, то CRL пропускается
					var date = DateTime.FromFileTimeUtc(pci.NextUpdate);
					if (date < DateTime.UtcNow)
					{
						LogMessage("Срок действия CRL истёк. " + crlFile + ".", EventLevel.Error);
						return false;
					}

					// Проверяем локально наличие издателя!
					if (stores != null)
					{
						// Reads the issuer's common name; a missing common name returns null and
						// the CRL is accepted below.
						var issuerName = CertNameToString(pci.Issuer);

						if (string.IsNullOrEmpty(issuerName))
						{
							LogMessage("Не удалось определить CN издателя CRL. " + crlFile + ".", EventLevel.Error);
							// Не вернул значения из-за ошибки парсинга -- не страшно, это неточности, 
							// тк IssuerName берем из УЦ, а их AuthorityKeyId нужно взять из CRL
							return true;
						}
						else
						{
							// Перебираем хранилища и ищем в них сертификаты издателя текущего CRL
							LogMessage("Поиск издателя CRL " + crlFile + ": " + issuerName + ".", EventLevel.Info);

							// The first store whose certificates match the issuer name decides the
							// result; later stores are consulted only when earlier ones have no
							// name match.
							foreach (var store in stores)
							{
								// FindBySubjectName matches a substring of the subject, and
								// validOnly true keeps only certificates whose chain validates.
								X509Certificate2Collection issuerCertCollection = store.Certificates.Find(X509FindType.FindBySubjectName, issuerName, true);
								if (issuerCertCollection != null)
								{
									if (issuerCertCollection.Count > 0)
									{
										LogMessage("Издатель " + issuerName + " CRL " + crlFile + "  найден в хранилище " + store.Name + ".", EventLevel.Info);

										// Теперь нужно проверить на совпадение расширение SubjectKeyId
										// Для проверки получить список расширений crl и найти в нём от id=2.5.29.35. 
										// Переменные cnb.rgExtension и cnb.cExtension
										// Если число расширений равно нулю, то пропускать 
										// System.Security.Cryptography.X509Certificates.X509ExtensionCollection 
										// AuthorityKeyIdentifier     id = 2.5.29.35
										var rv = GetCertExtensions(pci.rgExtension, pci.cExtension);
										var field_enum = rv.GetEnumerator();
										while (field_enum.MoveNext())
										{
											X509Extension auth_id = field_enum.Current;
											if (auth_id.Oid.Value == "2.5.29.35")
											{
												// Преобразуем массив байтов в 16-строку
												string s = BitConverter.ToString(auth_id.RawData).Replace("-", "").ToLower();
												// In DER the key identifier field is context tag
												// [0], encoded as 0x80, with length 0x14 (20 bytes).
												// For "30168014ab…" the index is 4, and the next 40
												// hex digits are the identifier. A shorter
												// identifier makes Substring throw, which is caught
												// and returns false.
												var skiIndex = s.IndexOf("8014");
												if (skiIndex == -1)
												{
													LogMessage("Не удалось найти SKI в закодированной структуре: " + s + ".", EventLevel.Error);
													// В случае если расширение не содержит SKI, то пропускаем его как битое!
													return false;
												}
												else
												{
													var searchPattern = s.Substring(skiIndex + 4, 40);
													LogMessage("Получен Идентификатор ключа центра сертификатов из CRL: " + searchPattern + ".", EventLevel.Info);

													// Далее по id=2.5.29.14 (SubjectKeyIdentifier) найти в найденных локально 
													// сертификатах сертификат с таким расширением
													X509Certificate2Collection col2 = issuerCertCollection.Find(X509FindType.FindBySubjectKeyIdentifier, searchPattern, false);
													if (col2 != null)
													{
														if (col2.Count > 0)
														{
															LogMessage("Найдено совпадение издателя по Идентификатору ключа центра сертификатов.", EventLevel.Info);
															// имя издателя и его ключ найдены, работаем дальше, надо выходить из цикла
															return true;
														}
														else
														{
															LogMessage("Не найдено совпадение издателя по Идентификатору ключа центра сертификатов.", EventLevel.Error);
															return false;
														}
													}
													else
													{
														LogMessage("Не найдено совпадение издателя по Идентификатору ключа центра сертификатов.", EventLevel.Error);
														return false;
													}
												}
											}
										}
										// В случае если расширения не найдено, то принимаем CRL по совпадению имени издателя
										LogMessage("Найдено совпадение ТОЛЬКО по имени издателя. CRL не содержит расширения Идентификатор ключа центра сертификатов.", EventLevel.Info);
										// Reached only when no extension has the authority key
										// identifier OID, so the name match alone is enough.
										return true;
									}
								}

								LogMessage(
									"Издатель " + issuerName + " CRL " + crlFile + " не найден в хранилище " + store.Name +
										".",
									EventLevel.Error);

							}

							LogMessage("Издатель " + issuerName + " CRL " + crlFile + " не найден ни в одном хранилище.",
								EventLevel.Error);
							return false;
						}
					}

				}
				// Reached when stores is null and the CRL has not expired.
				return true;
			}
			catch (Exception ex)
			{
				LogMessage("Ошибка при проверке CRL " + crlFile + ". " + ex.Message, EventLevel.Error);
				// В случае возникновения исключений, пропускаем этот сертификат как битый, тк нет гарантии, 
				// что он соответствует спецификации
				return false;
			}
		}

		/// <summary>
		/// Получить список расширений сертификата из указанной структуры
		/// </summary>
		/// <param name="pExts"></param>
		/// <param name="cExt"></param>
		/// <returns></returns>
		private X509ExtensionCollection GetCertExtensions(IntPtr pExts, int cExt)
		{
			// Walks cExt native CERT_EXTENSION structs laid out one after another from pExts,
			// stepping by the marshalled struct size; a count of zero gives an empty collection.
			var rv = new X509ExtensionCollection();
			for (int i = 0; i < cExt; i++)
			{
				var ext = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(pExts.ToInt64() + i * Marshal.SizeOf(typeof(CERT_EXTENSION))), typeof(CERT_EXTENSION));
				var extensionValue = new CryptoApiBlob(ext.Value);
				// A nonzero fCritical value marks the managed extension as critical.
				var extension = new X509Extension(ext.pszObjId, extensionValue.pbData, ext.fCritical != 0);
				rv.Add(extension);
			}

			return rv;
		}

		/// <summary>
		/// Получить наименование сертификата издателя из заданной структуры
		/// </summary>
		/// <param name="cnb"></param>
		/// <returns></returns>
		private string CertNameToString(CRYPTOAPI_BLOB cnb)
		{
			// Uses the usual two-call pattern: the first call with a null buffer reports the size
			// needed, and the second decodes into a buffer of that size.
			uint size = 0;

			if (!NativeCryptography.CryptDecodeObject(
				certEncodingType,
				x509UnicodeName, cnb.pbData, (uint)cnb.cbData, 0, IntPtr.Zero, ref size))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			// The native buffer is freed when the handle is disposed; the name is read out of it
			// before the return leaves the using block.
			using (HGlobalSafeHandle handle = new HGlobalSafeHandle((int)size))
			{
				if (!NativeCryptography.CryptDecodeObject(
					certEncodingType,
					x509UnicodeName,
					cnb.pbData, (uint)cnb.cbData, 0, (IntPtr)handle, ref size))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				var cert_info =
					(CERT_NAME_INFO)
					Marshal.PtrToStructure(handle.DangerousGetHandle(), typeof(CERT_NAME_INFO));

				// Walks the RDNs one after another; only the first attribute of each RDN is
				// examined.
				IntPtr pRdn = cert_info.rgRDN;
				for (int j = 0; j < cert_info.cRDN; j++)
				{
					var rdn = (CERT_RDN)Marshal.PtrToStructure(pRdn, typeof(CERT_RDN));
					var rdnInner = (CERT_RDN_ATTR)Marshal.PtrToStructure(rdn.rgRDNAttr, typeof(CERT_RDN_ATTR));

					if (rdnInner.pszObjId.Equals("2.5.4.3", StringComparison.Ordinal))
					{
						return rdnInner.Value.pbData;
					}

					pRdn = new IntPtr(Marshal.SizeOf(typeof(CERT_RDN)) + pRdn.ToInt64());
				}
			}
			return null;
		}

		/// <summary>
		/// Получить список сертификатов из TSL
		/// </summary>
		/// <returns>List of certificates</returns>
		private List<X509Certificate2> GetCertificates()
		{
			// Deserializes the loaded TSL and returns every non-expired certificate of every CA
			// that has key data, skipping non-active CAs only when OnlyValidCA is set.
			var rv = new List<X509Certificate2>();
			var serializer = new XmlSerializer(typeof(АккредитованныеУдостоверяющиеЦентры));
			АккредитованныеУдостоверяющиеЦентры ac = null;
			using (var ms = new MemoryStream())
			{
				xmlFile.Save(ms);
				ms.Seek(0, SeekOrigin.Begin);
				ac = (АккредитованныеУдостоверяющиеЦентры)serializer.Deserialize(ms);
			}
			LogMessage($"TSL версии {ac.Версия} от {ac.Дата} загружен.", EventLevel.Info);
			var caCount = ac.УдостоверяющийЦентр == null ? 0 : ac.УдостоверяющийЦентр.Count();
			LogMessage($"В TSL найдено [{caCount}] Удостоверяющих Центра", EventLevel.Info);
			if (!settings.DisableConsoleOutput)
			{
				Console.WriteLine($"TSL версии {ac.Версия} от {ac.Дата} загружен.");
				Console.WriteLine($"В TSL найдено [{caCount}] Удостоверяющих Центра");
				// The null-conditional status access lets CAs without a status count as not
				// accredited instead of throwing.
				var aCaCount = ac.УдостоверяющийЦентр.Where(x => x.СтатусАккредитации?.Статус == СтатусАккредитацииТипСтатус.Действует).Count();
				Console.WriteLine($"Из них аккредитацию имеют [{aCaCount}] Удостоверяющих Центра");
			}

			// i numbers each certificate handled, and each failed CA, in the log lines.
			int i = 0;
			foreach (var ca in ac.УдостоверяющийЦентр)
			{
				try
				{
					// Если требуется загрузка только аккредитованных УЦ, то игнорируем не аккредитованные
					if (ca.СтатусАккредитации.Статус != СтатусАккредитацииТипСтатус.Действует)
					{
						LogMessage($"Недействительный статус [{ca.СтатусАккредитации.Статус}]. Наименование: [{ca.Название}].", EventLevel.Error);
						if (settings.OnlyValidCA)
						{
							LogMessage("Установка сертификатов УЦ наименование: [" + ca.Название + "] пропускается, так запрошена установка только сертификатов аккредитованныу УЦ.", EventLevel.Error);
							continue;
						}
					}

					// Проверяем наличие сведений о ПАК
					if (ca.ПрограммноАппаратныеКомплексы == null || ca.ПрограммноАппаратныеКомплексы.Length == 0)
					{
						LogMessage("Отсутствуют сведения о ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
						continue;
					}

					// Проходим по всем узлам ПАК
					foreach (var pak in ca.ПрограммноАппаратныеКомплексы)
					{
						// Проверяем не пустой ли узел
						if (pak.КлючиУполномоченныхЛиц == null || pak.КлючиУполномоченныхЛиц.Length == 0)
						{
							LogMessage("Отсутствуют сведения о Ключах Уполномеченных Лиц в ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
							continue;
						}

						// Проходим по всем Уполномоченным лицам
						foreach (var упл in pak.КлючиУполномоченныхЛиц)
						{
							// Проверяем не пустой ли узел
							if (упл == null || упл.Сертификаты.Length == 0)
							{
								LogMessage("Отсутствуют сертификаты в узле Ключи Уполномеченных Лиц в ПАК. Наименование: [" + ca.Название + "]. Элемент пропускается.", EventLevel.Error);
								continue;
							}

							// Проходим по всем сертификатам уполномоченного лица
							foreach (var certNode in упл.Сертификаты)
							{
								if (certNode.Данные != null)
								{
									// Certificate bytes come from the TSL node; a node without
									// data is skipped silently.
									var crt = new X509Certificate2(certNode.Данные);
									// Если истекло время действия, то не добавляем, если все нормально, то добавляем в выходной список
									if (crt.NotAfter < DateTime.Now)
									{
										LogMessage($"{++i}: Сертификат истек: [{crt.Subject}]. Действителен с {crt.NotBefore} по {crt.NotAfter}. Пропускается...", EventLevel.Error);
									}
									else
									{
										LogMessage($"{++i}: Сертификат будет установлен: [{crt.Subject}]", EventLevel.Info);
										rv.Add(crt);
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A decoding failure stops work on that CA only; certificates already added
					// for it stay in the result.
					LogMessage(string.Format("{0}: Не удалось декодировать сертификат. Наименование: [{1}]. ", ++i, ca.Название) + GetErrorMessage(ex), EventLevel.Error);
				}
			}

			return rv;
		}

		/// <summary>
		/// Moves the cursor to the previous line, fills it with spaces across the window width, and
		/// returns the cursor there, so the next WriteLine overwrites it. On the top row the index
		/// is clamped to 0.
		/// </summary>
		private void ClearLine()
		{
			if (!settings.DisableConsoleOutput)
			{
				var lineIndex = Console.CursorTop - 1;
				lineIndex = lineIndex < 0 ? 0 : lineIndex;
				Console.SetCursorPosition(0, lineIndex);
				Console.Write(new string(' ', Console.WindowWidth));
				Console.SetCursorPosition(0, lineIndex);
			}
		}

		/// <summary>
		/// Загрузить файл из заданного адреса
		/// </summary>
		/// <param name="url">Адрес загрузки</param>
		/// <param name="fileName">Путь, по которому будет сохранён файл</param>
		/// <returns></returns>
		private void DownloadFile(string url, string fileName)
		{
			// settings.Timeout is in seconds and is converted to milliseconds for the request;
			// GetResponse throws for error status codes and for timeouts.
			var webRequest = (HttpWebRequest)WebRequest.Create(url);
			webRequest.Timeout = settings.Timeout * 1000;
			webRequest.AllowWriteStreamBuffering = false;
			var response = (HttpWebResponse)webRequest.GetResponse();
			var rStream = response.GetResponseStream();
			if (rStream == null)
			{
				throw new InvalidOperationException("Не удалось загрузить объект по адресу [" + url + "]");
			}

			// The response is disposed after the copy, and File.Create overwrites any existing
			// file with the same name.
			using (response)
			using (var fileStream = File.Create(fileName))
			{
				// The body is streamed to disk in 1 KB chunks until Read returns 0.
				var buffer = new byte[1024];
				int size;
				while ((size = rStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					fileStream.Write(buffer, 0, size);
				}
			}
		}

		/// <summary>
		/// Загрузить и установить СОС
		/// </summary>
		/// <param name="store"></param>
		/// <param name="fileUrl"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		private bool LoadAndInstallCrl(X509Store store, string fileUrl, string name)
		{
			// Downloads one CRL into the temp folder and, unless OnlyDownloadCrl is set, adds it
			// to the given store. Returns false on any failure; the current callers ignore the
			// result.
			LogMessage("Загрузка списка отзыва сертификатов: " + fileUrl, EventLevel.Info);
			if (string.IsNullOrEmpty(fileUrl))
			{
				LogMessage("Не задан URL адреса для загрузки CRL [" + name + "]. Пропущено...", EventLevel.Error);
				return false;
			}

			if (!Uri.IsWellFormedUriString(fileUrl, UriKind.Absolute))
			{
				LogMessage("Не верный формат URL адреса для загрузки CRL: [" + fileUrl + "]. Пропущено...", EventLevel.Error);
				return false;
			}
			string fname;
			if (addTimeToFilename)
			{
				// Spaces are removed and the local long time is appended. With a culture that uses
				// colons, "CA One_0" at 14:05:09 becomes "CAOne_0_14:05:09.crl", and
				// SanitizeFileName then gives "CAOne_0_140509.crl". Two downloads with the same
				// base name in the same second share a file.
				fname = name.Replace(" ", "") + "_" + DateTime.Now.ToLongTimeString() + ".crl";
			}
			else
			{
				fname = name.Replace(" ", "") + ".crl";
			}

			var sanitizedName = SanitizeFileName(fname);
			var fileName = Path.Combine(tempFolder, sanitizedName);

			try
			{
				DownloadFile(fileUrl, fileName);
				LogMessage("CRL загружен в " + fileName + ".", EventLevel.Info);
			}
			catch (Exception ex)
			{
				LogMessage(ex.Message, EventLevel.Error);
				LogMessage("Не удалось загрузить файл со списком отзыва по адресу [" + fileUrl + "]. Пропущено...", EventLevel.Error);
				return false;
			}

			LogMessage("Успешно.", EventLevel.Info);
			// Устанавливать CRL нет необходимости!!!
			if (settings.OnlyDownloadCrl)
			{
				return true;
			}

			LogMessage("Установка списка отзыва сертификатов: " + fileUrl, EventLevel.Info);
			try
			{
				using (var crl = new SafeCrlContextHandle(fileName, true))
				{
					var pcc = Marshal.PtrToStructure<CRL_CONTEXT>(crl.DangerousGetHandle());
					var pci = Marshal.PtrToStructure<CRL_INFO>(pcc.pCrlInfo);
					var date = DateTime.FromFileTimeUtc(pci.NextUpdate);
					// An expired CRL is not installed, but its downloaded file is left in the temp
					// folder.
					if (date < DateTime.UtcNow)
					{
						LogMessage("Срок действия CRL истёк. " + fileName + ".", EventLevel.Error);
						return false;
					}

					if (!NativeCryptography.CertAddCRLContextToStore(
						store.StoreHandle,
						crl,
						crlStoreAddReplaceExisting,
						IntPtr.Zero))
					{
						throw new Win32Exception();
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage(GetErrorMessage(ex), EventLevel.Error);
				LogMessage("Не удалось установить список отзыва в хранилище. Пропущено...", EventLevel.Error);
				return false;
			}

			LogMessage("Успешно.", EventLevel.Info);
			return true;
		}

		/// <summary>
		/// Each call appends one line of the form "Info: hh-mm-ss.ff: message", opening and closing
		/// the file every time; the lock keeps lines from parallel tasks from interleaving.
		/// </summary>
		public void LogMessage(string message, EventLevel level)
		{
			if (settings.DisableLog)
			{
				return;
			}
			lock (syncRoot)
			{
				File.AppendAllText(logFileName, level + ": " + DateTime.Now.ToString("hh-mm-ss.ff") + ": " + message + Environment.NewLine);
			}
		}

		/// <summary>
		/// The level's name is written as text at the start of each log line.
		/// </summary>
		public enum EventLevel
		{
			Info,
			Error
		}

		/// <summary>
		/// Sanitize file name
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private string SanitizeFileName(string fileName)
		{
			// Removes every character that is not allowed in file names, one character at a time;
			// "a:b.crl" becomes "ab.crl".
			return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
		}

		/// <summary>
		/// Joins the message of the exception and each inner exception, one per line, outermost
		/// first, so wrapped native errors stay visible in the log.
		/// </summary>
		private string GetErrorMessage(Exception ex)
		{
			var sb = new StringBuilder();
			while (ex != null)
			{
				sb.AppendLine(ex.Message);
				ex = ex.InnerException;
			}

			return sb.ToString();
		}
	}
}
