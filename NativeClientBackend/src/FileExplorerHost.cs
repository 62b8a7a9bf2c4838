/*
 * Runs a native-messaging host that answers JSON commands from a file-browser UI. Each incoming
 * message is converted to a Message, dispatched on its Header, and answered with exactly one
 * response message. Navigation commands go through a FileExplorer instance that holds the current
 * directory and its history, while copy, remove and folder-listing commands act directly on the
 * paths they receive. When the constructor connects to the three named dialog objects, the host
 * runs in dialog mode: Initialize reads the dialog parameters and starts a periodic health
 * message, and SelectFiles, SelectFolders or Cancel stop that loop and write the final result
 * back. Thumbnail requests are queued and served in batches by a background loader that sends its
 * own "LoadedThumbnails" messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NativeMessaging;

namespace NativeClientBackend
{
    class FileExplorerHost : Host
    {
		/// <summary>
		/// Static, so it is shared by every instance. It starts as "FILE_OPEN_DIALOG" and is
		/// replaced by the DialogType parameter whenever Initialize runs in dialog mode.
		/// </summary>
		public static string dialogType = "FILE_OPEN_DIALOG";

		readonly string ExtensionDir;
		readonly string ThumbnailDir;

		/// <summary>
		/// Caps each LoadedThumbnails message. For example, 12 queued files are sent as batches of
		/// 5, 5 and 2.
		/// </summary>
		const int ThumbnailsPerMessage = 5;
		
		/// <summary>
		/// Both this queue and ThumbnailsLoading are only touched under a lock on the queue. The
		/// flag is true while a loader task is running.
		/// </summary>
		Queue<string> ThumbnailsQueue;
		bool ThumbnailsLoading;

		FileExplorer fs;
		ProcessCommunicator.ProcessCommunicatorClient processCommunicatorClient;

		/// <summary>
		/// Fixed by the constructor. When it is true, processCommunicatorClient and cts are
		/// non-null; otherwise both are null, so every dialog-only branch checks this flag before
		/// using them.
		/// </summary>
		readonly bool isDialog;

		CancellationTokenSource cts;

		/// <summary>
		/// Every interval milliseconds, writes a BACK_AND_FORTH message with {"State":"Ok"} and
		/// signals the event. The loop only ends when cts is cancelled, which makes Task.Delay
		/// throw; the caller discards the task.
		/// </summary>
		async Task DialogHealthCheck(int interval)
		{
			while (true)
			{
				var responseObject = new JObject();
				responseObject["State"] = "Ok";
				processCommunicatorClient.WriteMessage(ProcessCommunicator.RenreniaMessageHeader.BACK_AND_FORTH, responseObject.ToString(Newtonsoft.Json.Formatting.None), 10000);
				processCommunicatorClient.SetEvent();
				await Task.Delay(interval, cts.Token);
			}
		}

		public FileExplorerHost() : base(false)
        {
			// Starts in the Desktop folder and keeps thumbnails under the common application data
			// folder.
			string defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			ExtensionDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renrenia/toolbar/Apps");
			ThumbnailDir = Path.Combine(ExtensionDir, "fileExploreFiles/resources/thumbnails");
			fs = new FileExplorer(defaultDir, ThumbnailDir);
			ThumbnailsQueue = new Queue<string>();
			processCommunicatorClient = new ProcessCommunicator.ProcessCommunicatorClient("Renrenia.JoinIn.FileDialogMMF", "Renrenia.JoinIn.FileDialogMutex", "Renrenia.JoinIn.FileDialogEvent");
			// Dialog mode is chosen once, here: it is on only when the client initialises against
			// the named mapping, mutex and event.
			isDialog = processCommunicatorClient.TryInitialize();
			if (isDialog)
			{
				cts = new CancellationTokenSource();
			}
			else
			{
				processCommunicatorClient = null;
				cts = null;
			}
		}

		/// <summary>
		/// Creates the thumbnail directory before calling the base Listen, so the directory exists
		/// before any GetThumbnails request is processed.
		/// </summary>
		public void Listen()
        {
			this.fs.CreateThumbnailDirectory();
			base.Listen();
		}

		public override string Hostname => "renrenia.join_in.file_explorer";

		/// <summary>
		/// Every case sets a Header and breaks to the single SendMessage at the end, and failure
		/// paths also break there with Result false. An exception thrown outside the try blocks,
		/// such as a failed cast or a missing key, leaves the method before anything is sent.
		/// </summary>
		protected override void ProcessReceivedMessage(JObject data)
		{
			Message receivedMessage = data.ToObject<Message>();
			Message sendMessage = new Message();

			switch (receivedMessage.Header)
			{
				case "Initialize":
					sendMessage.Header = "InitializeResponse";

					if (isDialog)
					{
						// The first message from the dialog must carry INPUT_PARAMS. Any other
						// header fails Initialize and the health check is never started.
						ProcessCommunicator.ProcessMessage msg = processCommunicatorClient.ReadMessage(-1);
						if (msg.header != ProcessCommunicator.RenreniaMessageHeader.INPUT_PARAMS)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Invalid message header from COM object";
							break;
						}
						// The health loop starts only after valid parameters have arrived. Its
						// task is discarded, so its end through cancellation is not observed.
						_ = this.DialogHealthCheck(5000).ConfigureAwait(false);
						JObject dialogParameters = JObject.Parse(msg.content);
						sendMessage.Body["Result"] = true;
						sendMessage.Body["IsDialog"] = true;
						// The dialog sends a 1-based index, while the UI and FileExplorer use a
						// 0-based one: 1 becomes 0. SelectFiles and SelectFolders add the 1 back.
						sendMessage.Body["FileTypeIndex"] = (int)dialogParameters["FileTypeIndex"] - 1;
						fs.FileTypeIndex = (int)dialogParameters["FileTypeIndex"] - 1;
						sendMessage.Body["Filters"] = dialogParameters["Filters"];
						fs.SetFilters(((JArray)dialogParameters["Filters"]).ToObject<FilterSpec[]>());

						string currentFolder = (string)dialogParameters["CurrentFolder"];
						// Only an empty string falls back to the Desktop. A missing CurrentFolder
						// stays null and is passed on as it is.
						if (currentFolder == "")
                        {
							currentFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        }
						sendMessage.Body["CurrentFolder"] = currentFolder;
						dialogType = dialogParameters["DialogType"].ToString();
						
						sendMessage.Body["DialogType"] = dialogParameters["DialogType"].ToString();
						sendMessage.Body["Title"] = dialogParameters["Title"];
						sendMessage.Body["FileNameText"] = dialogParameters["FileNameText"];
						sendMessage.Body["OkButtonLabel"] = dialogParameters["OkButtonLabel"];
						sendMessage.Body["DefaultExtension"] = dialogParameters["DefaultExtension"];
						sendMessage.Body["OverwritePrompt"] = dialogParameters["OverwritePrompt"];
						sendMessage.Body["PickFolders"] = dialogParameters["PickFolders"];
						sendMessage.Body["AllowMultiSelect"] = dialogParameters["AllowMultiSelect"];
						sendMessage.Body["HidePinnedPlaces"] = dialogParameters["HidePinnedPlaces"];
						sendMessage.Body["ForceShowHidden"] = dialogParameters["ForceShowHidden"];
						sendMessage.Body["NoReadOnlyReturn"] = dialogParameters["NoReadOnlyReturn"];

					}
					else
					{
						sendMessage.Body["Result"] = true;
						sendMessage.Body["IsDialog"] = false;
					}
					break;
				case "GetDirContents":
					{
						sendMessage.Header = "GetDirContentsResponse";
						// When SpecialDir is true, Directory holds a special-folder name that
						// GetSpecialFolderPath turns into a real path before the change.
						bool specialDir = (bool)receivedMessage.Body["SpecialDir"];

						string dirPath = (string)receivedMessage.Body["Directory"];
						if (specialDir)
                        {
							dirPath = FileExplorer.GetSpecialFolderPath(dirPath);
						}

						// On failure the reason comes from fs.LastError. On success the reply
						// carries the new path with its files and folders.
						if (!this.fs.ChangeDir(dirPath))
                        {
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = this.fs.LastError;
							break;
                        }

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Path"] = this.fs.CurrentDir;
						sendMessage.Body["Files"] = this.fs.GetCurrentDirFiles();
						sendMessage.Body["Folders"] = this.fs.GetCurrentDirFolders();
						break;
					}
				case "GoBackDir":
					{
						sendMessage.Header = "GoBackDirResponse";

						// Fails when the history has no earlier entry.
						if (!this.fs.GoBackDir())
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "No previous directory";
							break;
						}

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Path"] = this.fs.CurrentDir;
						sendMessage.Body["Files"] = this.fs.GetCurrentDirFiles();
						sendMessage.Body["Folders"] = this.fs.GetCurrentDirFolders();
						break;
					}
				case "GoForwardDir":
					{
						sendMessage.Header = "GoForwardDirResponse";

						// Fails when the history has no later entry.
						if (!this.fs.GoForwardDir())
                        {
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "No previous directory";
							break;
                        }

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Path"] = this.fs.CurrentDir;
						sendMessage.Body["Files"] = this.fs.GetCurrentDirFiles();
						sendMessage.Body["Folders"] = this.fs.GetCurrentDirFolders();
						break;
					}
				case "GoToParentDir":
					{
						sendMessage.Header = "GoToParentDirResponse";

						if (!this.fs.GoToParentDir())
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = this.fs.LastError;
							break;
						}

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Path"] = this.fs.CurrentDir;
						sendMessage.Body["Files"] = this.fs.GetCurrentDirFiles();
						sendMessage.Body["Folders"] = this.fs.GetCurrentDirFolders();
						break;
					}
				case "GetIsDialog":
					{
						sendMessage.Header = "IsDialogResponse";
						sendMessage.Body["Result"] = this.isDialog;					
						break;
					}
				case "ChangeFilter":
					{
						sendMessage.Header = "ChangeFilterResponse";
						sendMessage.Body["Result"] = true;

						// Taken as it is, with no adjustment, because the UI already works with
						// the 0-based index that Initialize sent it.
						fs.FileTypeIndex = Convert.ToInt32(receivedMessage.Body["FileTypeIndex"]);

						break;
					}
				case "ReloadFiles":
					{
						sendMessage.Header = "ReloadFilesResponse";
						sendMessage.Body["Result"] = true;
						// Returns only the files of the current directory, which lets the UI
						// refresh the listing after a filter change.
						sendMessage.Body["Files"] = this.fs.GetCurrentDirFiles();
						break;
					}
				case "GetThumbnails":
					{
						sendMessage.Header = "GetThumbnailsResponse";
						string[] files = ((JArray)receivedMessage.Body["Files"]).ToObject<string[]>();
						// The loader dequeues under the same lock, so a single loader takes the files.
						lock (this.ThumbnailsQueue)
						{
							// Pending files from earlier requests are dropped, so only the latest
							// list is processed. The reply only confirms the count, and the
							// thumbnails arrive later through LoadedThumbnails.
							this.ThumbnailsQueue.Clear();
							foreach(string file in files)
							{
								ThumbnailsQueue.Enqueue(file);
							}

							if (!ThumbnailsLoading)
							{
								this.ThumbnailsLoading = true;
								_ = Task.Run(() => LoadThumbnails());
							}
						}
						
						sendMessage.Body["Result"] = true;
						sendMessage.Body["Description"] = string.Format("{0} thumbnails requested", files.Length);
						break;
					}
				case "GetFilesSize":
					{
						sendMessage.Header = "GetFilesSizeResponse";
						sendMessage.Body["Result"] = true;

						// Names are resolved through GetAbsPath, and missing paths or directories
						// add nothing. For example, files of 100 and 250 bytes plus one missing
						// name give 350.
						long size = 0;
						JArray files = (JArray)receivedMessage.Body["Files"];
						for (int i = 0; i < files.Count; i++)
						{
							if (File.Exists(this.fs.GetAbsPath((string)files[i])))
							{
								var info = new FileInfo(this.fs.GetAbsPath((string)files[i]));
								size += info.Length;
							}
						}
						sendMessage.Body["Size"] = size;
						break;
					}
				case "CopyFile":
					{
						try
						{
							string filePath = (string)receivedMessage.Body["Source"];
							string targetPath = (string)receivedMessage.Body["Target"];
							
							string folder = Path.GetDirectoryName(targetPath);

							// GetDirectoryName returns null or empty for a root or a bare file
							// name, and then no folder is created.
							if (!string.IsNullOrEmpty(folder))
							{
								Directory.CreateDirectory(folder);
							}

							// With overwrite set to true, an existing target is replaced. Any
							// exception becomes Result false with its message in Error.
							File.Copy(filePath, targetPath, true);

							sendMessage.Header = "CopyFileResponse";
							sendMessage.Body["Result"] = true;
						}
						catch (Exception ex)
						{
							sendMessage.Header = "CopyFileResponse";
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Error"] = ex.Message;
						}
						break;
					}
				case "RemoveFile":
					{
						try
						{
							string filePath = (string)receivedMessage.Body["Path"];
							// Uses the path exactly as given, not through GetAbsPath. A directory
							// path fails the File.Exists check and is reported as missing.
							if (File.Exists(filePath))
							{
								File.Delete(filePath);
								sendMessage.Body["Result"] = true;
							}
							else
							{
								sendMessage.Body["Result"] = false;
								sendMessage.Body["Error"] = "File does not exist.";
							}
							sendMessage.Header = "RemoveFileResponse";
						}
						catch (Exception ex)
						{
							sendMessage.Header = "RemoveFileResponse";
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Error"] = ex.Message;
						}
						break;
					}
				case "GetFolderContents":
					{
						try
						{
							string folderPath = (string)receivedMessage.Body["Path"];
							if (Directory.Exists(folderPath))
							{
								// Lists one level only, with full paths, independently of the
								// explorer's current directory.
								string[] files = Directory.GetFiles(folderPath);
								string[] subFolders = Directory.GetDirectories(folderPath);

								sendMessage.Body["Result"] = true;
								sendMessage.Body["Files"] = files;
								sendMessage.Body["Folders"] = subFolders;
							}
							else
							{
								sendMessage.Body["Result"] = false;
								sendMessage.Body["Error"] = "Directory does not exist.";
							}
							sendMessage.Header = "GetFolderContentsResponse";
						}
						catch (Exception ex)
						{
							sendMessage.Header = "GetFolderContentsResponse";
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Error"] = ex.Message;
						}
						break;
					}
				case "SelectFiles":
					{
						sendMessage.Header = "SelectFilesResponse";

						if (!this.isDialog)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Can select files only in dialogs";
							break;
						}

						// Works on a copy, so the original first entry, as sent, is still
						// available for FileNameText. An empty array makes that index lookup
						// throw, and then no response is sent.
						JArray files = new JArray((JArray)receivedMessage.Body["Files"]);
                        for (int i = 0; i < files.Count; i++)
                        {
							files[i] = this.fs.GetAbsPath((string)files[i]);
                        }

						var contents = new JObject
						{
							["Files"] = files,
							["FileTypeIndex"] = this.fs.FileTypeIndex + 1,
							["CurrentFolder"] = this.fs.CurrentDir,
							["FileNameText"] = ((JArray)receivedMessage.Body["Files"])[0].ToString()
						};

						string dataToSend = contents.ToString(Newtonsoft.Json.Formatting.None);

						// Checked before cancelling the health loop, so a result that is too long
						// leaves the dialog connected and the user can choose again.
						if (dataToSend.Length >= ProcessCommunicator.ProcessCommunicatorClient.MaxContentLength)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Paths too long";
							break;
						}

						// Cancelling first means no further health messages are written once the
						// final result has been sent. SetEvent is only called after the write
						// succeeds.
						cts.Cancel();
						if (!processCommunicatorClient.WriteMessage(ProcessCommunicator.RenreniaMessageHeader.RESULT_OK, dataToSend, 10000))
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Dialog communication timeout";
							break;						
						}

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Description"] = string.Format("{0} files selected", files.Count);

						processCommunicatorClient.SetEvent();

						break;
					}
				case "SelectFolders":
					{
						sendMessage.Header = "SelectFoldersResponse";

						if (!this.isDialog)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Can select folders only in dialogs";
							break;
						}
						
						// Folder paths are sent under the "Files" key, in the same shape as a file
						// selection.
						JArray folders = new JArray((JArray)receivedMessage.Body["Folders"]);
						for (int i = 0; i < folders.Count; i++)
						{
							folders[i] = this.fs.GetAbsPath((string)folders[i]);
						}
						var contents = new JObject
						{
							["Files"] = folders,
							["FileTypeIndex"] = this.fs.FileTypeIndex + 1,
							["CurrentFolder"] = this.fs.CurrentDir,
							["FileNameText"] = ((JArray)receivedMessage.Body["Folders"])[0].ToString()
						};
						string dataToSend = contents.ToString(Newtonsoft.Json.Formatting.None);
						
						if (dataToSend.Length >= ProcessCommunicator.ProcessCommunicatorClient.MaxContentLength)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Paths too long";
							break;
						}

						cts.Cancel();

						if (!processCommunicatorClient.WriteMessage(ProcessCommunicator.RenreniaMessageHeader.RESULT_OK, dataToSend, 10000))
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Dialog communication timeout";
							break;
						}

						sendMessage.Body["Result"] = true;
						sendMessage.Body["Description"] = string.Format("{0} folders selected", folders.Count);

						processCommunicatorClient.SetEvent();

						break;
					}
				case "Cancel":
					{
						sendMessage.Header = "CancelResponse";
						if (!this.isDialog)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Can select files only in dialogs";
							break;
						}

						var contents = new JObject
						{

						};

						// An empty object serialises to "{}", so the length check always passes
						// here. RESULT_CANCEL tells the dialog that nothing was chosen.
						string dataToSend = contents.ToString(Newtonsoft.Json.Formatting.None);

						if (dataToSend.Length >= ProcessCommunicator.ProcessCommunicatorClient.MaxContentLength)
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Paths too long";
							break;
						}
						cts.Cancel();
						if (!processCommunicatorClient.WriteMessage(ProcessCommunicator.RenreniaMessageHeader.RESULT_CANCEL, dataToSend, 10000))
						{
							sendMessage.Body["Result"] = false;
							sendMessage.Body["Description"] = "Dialog communication timeout";
							break;
						}

						sendMessage.Body["Result"] = true;
						
						processCommunicatorClient.SetEvent();
						break;
					}
				case "CredentialSave":
                    {
						sendMessage.Header = "CredentialSaveResponse";
						string key = (string)receivedMessage.Body["Key"];
						string password = (string)receivedMessage.Body["Value"];

						if (key == null || password == null)
                        {
							sendMessage.Body["Result"] = false;
							break;
						}
						// Stored with the target "JoinIn " plus the key, an empty user name and
						// machine-wide persistence. Load and Delete build the same target.
						Meziantou.Framework.Win32.CredentialManager.WriteCredential("JoinIn " + key, "", password, Meziantou.Framework.Win32.CredentialPersistence.LocalMachine);

						sendMessage.Body["Result"] = true;
						break;
					}
				case "CredentialLoad":
                    {
						sendMessage.Header = "CredentialLoadResponse";
						string key = (string)receivedMessage.Body["Key"];

						if (key == null)
						{
							sendMessage.Body["Result"] = false;
							break;
						}

						// A missing credential or a null password both give Result false and no
						// Value.
						string pw = Meziantou.Framework.Win32.CredentialManager.ReadCredential("JoinIn " + key)?.Password;
						if (pw == null)
						{
							sendMessage.Body["Result"] = false;
							break;
						}
						sendMessage.Body["Result"] = true;
						sendMessage.Body["Value"] = pw;
						break;
					}
				case "CredentialDelete":
					{
						sendMessage.Header = "CredentialDeleteResponse";
						string key = (string)receivedMessage.Body["Key"];

						if (key == null)
						{
							sendMessage.Body["Result"] = false;
							break;
						}

						try
						{
							// Any exception from the delete, such as a key with no stored
							// credential, is reported as Result false.
							Meziantou.Framework.Win32.CredentialManager.DeleteCredential("JoinIn " + key);
						}
						catch (Exception)
						{
							sendMessage.Body["Result"] = false;
							break;
						}

						sendMessage.Body["Result"] = true;
						break;
					}
				default:
					{
						// Unknown headers get no Result key, only a Description that names the
						// header received.
						sendMessage.Header = "InvalidCommand";
						sendMessage.Body["Description"] = "Invalid command: " + receivedMessage.Header;
						break;
					}
			}

			base.SendMessage(JObject.FromObject(sendMessage));
		}

		/// <summary>
		/// Repeatedly takes up to ThumbnailsPerMessage files under the lock and then builds their
		/// thumbnails outside it, so new requests can replace the queue while a batch is being
		/// made. The loop returns once the queue is empty, and each batch is sent as its own
		/// message.
		/// </summary>
		void LoadThumbnails()
        {
			while (true)
            {
				Message msg = new Message();
				msg.Header = "LoadedThumbnails";
				List<string> files = new List<string>();

				lock (this.ThumbnailsQueue)
				{
					for (int i = 0; i < ThumbnailsPerMessage && ThumbnailsQueue.Count > 0; i++)
					{
						files.Add(ThumbnailsQueue.Dequeue());
					}
					// Cleared under the lock, so files queued after the last batch start a new loader.
					if (files.Count == 0)
					{
						this.ThumbnailsLoading = false;
						return;
					}
				}
				msg.Body["Result"] = true;

				try
				{
					// If building a batch throws, the flag is cleared under the lock and the
					// exception is rethrown, which ends this task.
					msg.Body["Thumbnails"] = this.fs.GetThumbnails(files);
				}
				catch (Exception)
				{
					// A failing batch ends this loader; the next request starts another.
					lock (this.ThumbnailsQueue)
					{
						this.ThumbnailsLoading = false;
					}
					throw;
				}

				base.SendMessage(JObject.FromObject(msg));
			}
		}
	}

}
