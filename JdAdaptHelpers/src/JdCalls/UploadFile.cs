/*
 * Tracks one local file's upload to a remote file link, with a bindable status. Upload sets
 * Uploading, pushes the file on a BackgroundWorker thread, then sets Failed or Complete. It then
 * calls the callback with the error message, or with an empty string on success.
 */
using System.Windows;
using System.IO;
using CommonLib.HelperCode;
using System;
using System.ComponentModel;

namespace JdAdaptHelpers.JdCalls
{
	public enum FileUploadStatus { None, Uploading, Complete, Failed, Cancelled }
	public class UploadFile : NotifyPropertyChanged
	{
		public UploadFile(FileInfo fileInfo, JdApiCalls jdApiCalls, string jdFileLink) {
			FileToUpload = fileInfo;
			JdFileLink = jdFileLink;
			ApiCalls = jdApiCalls;
		}

		public FileInfo FileToUpload { get; set; }
		public string JdFileLink { get; set; }
		public JdApiCalls ApiCalls { get; set; }

		FileUploadStatus _uploadStatus;
		public FileUploadStatus UploadStatus {
			get { return _uploadStatus; }
			set { setValue(ref _uploadStatus, value); }
		}

		private void buttonUploadFileBegin_Click(object sender, RoutedEventArgs e) {
		}

		public void Upload(Action<string> completed) {
			UploadStatus = FileUploadStatus.Uploading;
			// Link and path are read before the worker starts, so later changes to those
			// properties do not affect this upload.
			var fileUrl = JdFileLink;
			var filename = FileToUpload.FullName;
			// BackgroundWorker raises RunWorkerCompleted on the context captured by
			// RunWorkerAsync. When Upload is called from the UI thread, the status change and
			// callback run there.
			BackgroundWorker bw = new BackgroundWorker {
				WorkerReportsProgress = true
			};
			bw.DoWork += (s, args) => {
				ApiCalls.PushFile(fileUrl, filename);
				args.Result = null;
			};
			bw.RunWorkerCompleted += (s, args) => {
				// On error the status moves to Failed. On success it moves to Complete.
				if(args.Error != null) {
					UploadStatus = FileUploadStatus.Failed;
					completed(args.Error.Message);
					return;
				}
				UploadStatus = FileUploadStatus.Complete;
				completed("");
			};
			bw.ProgressChanged += (s, args) => {
			};
			bw.RunWorkerAsync();
		}
	}
}
