/*
 * Provides the desktop transfer layer on top of LorvevoRestClient: it streams local files to the
 * app's upload endpoint or to presigned storage URLs, downloads files to disk with resume support,
 * and fetches a version XML from the app host. Each transfer reads its paths, endpoints and
 * counters from a FileToTransfer and writes FileSize and BytesLoaded back into it, so a caller
 * holding that object can report progress and resume later. Multipart uploads keep their state as
 * JSON in MultipartUploadInfos: UploadPart appends each finished part there,
 * RefreshPresignedMultipartUpload rewrites it, and SendCompleteMultipartRequest submits the
 * collected parts once the part loop in MultipartUploadToS3WithProgress ends. Connectivity checks
 * and logout are delegated to callbacks passed to the constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Models.Database;
using Lorvevo.Models.Json;
using Lorvevo.Models.Rest;
using Lorvevo.Models;
using Newtonsoft.Json;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Microsoft.Maui.Storage;

namespace Lorvevo.Services
{
	/// <summary>
	/// Replaces the base client's connectivity check and logout with delegates supplied by the host
	/// application.
	/// </summary>
	public class DesktopRestClient : LorvevoRestClient
	{
		public override string ApiKey => "YOUR_API_KEY";
		private HasInternetConnection _hasInternetConnectionDel;
		private Action _logoutCallback;

		/// <summary>
		/// Evaluated on every read, so the transfer loops below see connectivity changes between
		/// chunks.
		/// </summary>
		protected override bool IsConnected => _hasInternetConnectionDel.Invoke();
		/// <summary>
		/// LocalServerUrl, when set, replaces the public host; either way the path ends with
		/// tools/desktop/, and GetLatestVersionXml appends a file name to it.
		/// </summary>
		public string AppHostUrlPath => (LocalServerUrl ?? $"https://www.{EnvPrefix}photoshare.example/") + "tools/desktop/";

		/// <summary>
		/// The two delegates are stored for IsConnected and Logout; the first base argument is
		/// passed as null.
		/// </summary>
		public DesktopRestClient(IPreferences appSettings, HasInternetConnection hasInternetConnection, Action logoutCallback) : base(null, appSettings)
		{
			_hasInternetConnectionDel = hasInternetConnection;
			_logoutCallback = logoutCallback;
		}

		/// <summary>
		/// The expired flag is ignored; the only effect is running the host's callback, if one was
		/// given.
		/// </summary>
		protected override async Task Logout(bool expired = false)
		{
			_logoutCallback?.Invoke();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Resumable PUT to the app's own endpoint: offset is the number of bytes the server
		/// already holds and only the rest is sent. Returns null for a missing path or name and on
		/// cancellation or lost connection mid-stream, otherwise a result carrying a status and
		/// error code.
		/// </summary>
		public async Task<ResponseResultGeneric<UploadResponse>> UploadWithProgress(FileToTransfer upload, long offset, Action<double> progressChangedCallback, CancellationToken ct)
		{
			var errorCode = (int)LorvevoStatusCode.UPLOAD_KO;
			try
			{
				// A null upload makes the first check true through the null-conditional, so the
				// second check runs only on a non-null upload.
				if (string.IsNullOrEmpty(upload?.LocalFolderPath) || string.IsNullOrEmpty(upload.FileName))
				{
					return null;
				}

				var fi = new FileInfo(Path.Combine(upload.LocalFolderPath, upload.FileName));
				if (!fi.Exists)
				{
					return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, DesktopStrings.transfer_window_file_not_found);
				}

				using var inputStream = fi.OpenRead();
				// FileSize comes from the opened stream, so the progress ratio below divides by
				// the size actually read.
				upload.FileSize = inputStream.Length;

				var request = WebRequest.Create(upload.Endpoint) as HttpWebRequest;
				// Chunked, unbuffered sending streams the file rather than holding the whole body
				// in memory.
				request.SendChunked = true;
				request.AllowWriteStreamBuffering = false;
				request.Method = WebRequestMethods.Http.Put;
				request.ContentType = GetMimeTypeFromExtension(upload.FileName.GetFileExtension());
				request.Accept = "*/*";
				// Declares only the remaining bytes, e.g. a 10,000,000-byte file resumed at
				// 4,000,000 declares 6,000,000.
				request.ContentLength = inputStream.Length - offset;
				request.Headers.Add("X-API-KEY", ApiKey);
				request.Headers.Add("x-sessionid", SessionId);
				// Album, upload id and extension travel as headers because the body carries only
				// raw file bytes.
				request.Headers.Add("x-albumid", upload.RemoteAlbumId);
				request.Headers.Add("x-uploadid", upload.UploadId);
				request.Headers.Add("x-extension", upload.FileName.GetFileExtension());
				if (offset > 0)
				{
					// Example: offset 4,000,000 on a 10,000,000-byte file gives "bytes
					// 4000000-9999999/10000000"; a fresh upload sends no range.
					request.Headers.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", offset, inputStream.Length - 1, inputStream.Length));
				}

				byte[] buffer = new byte[65536];
				var bytesRead = 0;
				var totalBytesUploaded = 0;
				using (var requestStream = await request.GetRequestStreamAsync())
				{
					// A cancellation before any byte is written returns null without reading a
					// server response.
					if (ct.IsCancellationRequested)
					{
						inputStream?.Dispose();
						return null;
					}
					// Seeking to offset lines the first byte read up with the first byte the
					// Content-Range announces.
					inputStream.Position = offset;
					while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
					{
						// Checked once per 64 KiB chunk; returning null abandons the request and
						// reports no error result to the caller.
						if (ct.IsCancellationRequested || !IsConnected)
						{
							inputStream?.Dispose();
							return null;
						}
						await requestStream.WriteAsync(buffer, 0, bytesRead, ct);
						totalBytesUploaded += bytesRead;
						if (ct.IsCancellationRequested)
						{
							inputStream?.Dispose();
							return null;
						}
						// BytesLoaded counts from the start of the file, so it includes the
						// resumed offset: 4,000,000 plus 65,536 sent gives 4,065,536, a progress
						// of about 0.41 on a 10,000,000-byte file.
						upload.BytesLoaded = totalBytesUploaded + (int)offset;
						progressChangedCallback?.Invoke((double)upload.BytesLoaded / upload.FileSize);
					}
				}
				inputStream?.Dispose();
				// The server answers only after the whole body is written; its JSON body becomes
				// the UploadResponse.
				var response = (HttpWebResponse)await request.GetResponseAsync();
				if (ct.IsCancellationRequested)
				{
					return null;
				}
				using (var responseStream = response.GetResponseStream())
				using (var reader = new StreamReader(responseStream))
				{
					var resultUploadResponse = JsonConvert.DeserializeObject<UploadResponse>(reader.ReadToEnd());
					// The server's status is passed through with the parsed body; errorCode still
					// holds its initial UPLOAD_KO here.
					return new ResponseResultGeneric<UploadResponse>(response.StatusCode, resultUploadResponse, null, "", errorCode, true);
				}
			}
			catch (Exception ex)
			{
				// An HTTP error status surfaces as a WebException, whose response is handed to the
				// base client's ProcessUploadErrorResponse.
				if (ex is WebException webEx)
				{
					return ProcessUploadErrorResponse(webEx.Response);
				}
				else if (ex is IOException ioEx && (ioEx.Message.Contains("socket has been shut down") || ioEx.Message.Contains("transport connection")))
				{
					// A shut-down socket or broken transport connection counts as a server-side
					// failure; this test must precede the general IOException branch.
					errorCode = (int)LorvevoStatusCode.SERVER_KO;
				}
				else if (ex is IOException || ex is HttpRequestException)
				{
					// Other I/O and HttpRequestException failures are reported as a missing
					// connection; any other exception keeps UPLOAD_KO.
					errorCode = (int)LorvevoStatusCode.MISSING_INTERNET_CONNECTION;
				}

				// The message depends on connectivity at the moment of failure, not on the error
				// code chosen above.
				var message = IsConnected ? DesktopStrings.transfer_window_upload_error : DesktopStrings.error_internet_connection;
				System.Console.WriteLine(ex.ToString());
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, message, errorCode);
			}
		}

		/// <summary>
		/// Sends the whole file in one PUT to the presigned URL in upload.Endpoint, with no resume
		/// offset and no API headers; success is read from the ETag header rather than from a body.
		/// </summary>
		public async Task<ResponseResultGeneric<UploadResponse>> UploadToS3WithProgress(FileToTransfer upload, Action<double> progressChangedCallback, CancellationToken ct)
		{
			var errorCode = (int)LorvevoStatusCode.UPLOAD_KO;
			string errorMessage = null;
			try
			{
				if (string.IsNullOrEmpty(upload?.LocalFolderPath) || string.IsNullOrEmpty(upload.FileName))
				{
					return null;
				}

				var fi = new FileInfo(Path.Combine(upload.LocalFolderPath, upload.FileName));
				if (!fi.Exists)
				{
					return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, DesktopStrings.transfer_window_file_not_found);
				}

				var contentType = GetMimeTypeFromExtension(upload.FileName.GetFileExtension());

				// Initialize upload info in transfer object
				upload.FileSize = fi.Length;

				// Perform single file upload with presigned URL
				var request = WebRequest.Create(upload.Endpoint) as HttpWebRequest;
				request.Method = WebRequestMethods.Http.Put;
				request.ContentType = contentType;
				// The full length is declared up front and the request is not chunked, unlike
				// UploadWithProgress.
				request.ContentLength = fi.Length;

				byte[] buffer = new byte[8192];
				var bytesRead = 0;
				var totalBytesUploaded = 0;
				var inputStream = fi.OpenRead();

				using (var requestStream = await request.GetRequestStreamAsync())
				{
					if (ct.IsCancellationRequested)
					{
						inputStream?.Dispose();
						return null;
					}
					// An IOException while streaming is only logged; control then falls through to
					// GetResponseAsync, which decides the outcome.
					try
					{
						while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							if (ct.IsCancellationRequested || !IsConnected)
							{
								inputStream?.Dispose();
								return null;
							}
							await requestStream.WriteAsync(buffer, 0, bytesRead, ct);
							totalBytesUploaded += bytesRead;
							if (ct.IsCancellationRequested)
							{
								inputStream?.Dispose();
								return null;
							}
							// The whole file is always sent here, so progress starts at zero, e.g.
							// 8,192 of 20,000 bytes gives about 0.41.
							upload.BytesLoaded = totalBytesUploaded;
							var pourcent = ((double)totalBytesUploaded / fi.Length);
							progressChangedCallback?.Invoke(pourcent);
						}
					}
					catch (IOException ioEx)
					{
						System.Console.WriteLine("Upload error with IOException: " + ioEx.Message);
					}
				}
				inputStream?.Dispose();

				var response = (HttpWebResponse)await request.GetResponseAsync();

				if (ct.IsCancellationRequested)
				{
					return null;
				}

				using (var responseStream = response.GetResponseStream())
				using (var reader = new StreamReader(responseStream))
				{
					var responseText = reader.ReadToEnd();
					// An x-amz-error-code header replaces UPLOAD_KO with its parsed integer, which
					// makes the success test below fail.
					if (response.Headers["x-amz-error-code"] != null)
					{
						errorCode = int.Parse(response.Headers["x-amz-error-code"]);
						errorMessage = response.Headers["x-amz-error-message"];
					}

					UploadResponse resultUploadResponse;
					// UPLOAD_KO doubles as the no-error marker: success needs status 200 and no
					// error header having changed errorCode.
					if (response.StatusCode == HttpStatusCode.OK && errorCode == (int)LorvevoStatusCode.UPLOAD_KO)
					{
						// The ETag with its quotes removed becomes the checksum, paired with the
						// transfer's UploadId.
						var checksum = response.Headers["ETag"].Trim('"');
						resultUploadResponse = new UploadResponse
						{
							Checksum = checksum,
							Uploadid = upload.UploadId
						};
					}
					else
					{
						// For any other outcome only the HTTP status is recorded, as ErrorCode in
						// the body.
						resultUploadResponse = new UploadResponse
						{
							ErrorCode = (int)response.StatusCode
						};
					}
					return new ResponseResultGeneric<UploadResponse>(response.StatusCode, resultUploadResponse, null, "", errorCode, true);
				}
			}
			catch (Exception ex)
			{
				if (ex is WebException webEx)
				{
					// HTTP errors from storage are handled here rather than by
					// ProcessUploadErrorResponse, so signature failures get their own code.
					if (webEx.Response is HttpWebResponse webResponse)
					{
						errorCode = (int)LorvevoStatusCode.UPLOAD_KO; // Default S3 error
						
						// Read error content from S3
						string s3ResponseContent = "";
						// If reading the error body fails, the status description stands in as the
						// content.
						try
						{
							using (var responseStream = webResponse.GetResponseStream())
							using (var reader = new StreamReader(responseStream))
							{
								s3ResponseContent = reader.ReadToEnd();
							}
						}
						catch
						{
							s3ResponseContent = webResponse.StatusDescription;
						}

						// A signature error tells the caller the presigned URL must be
						// regenerated; other failures carry the status and body text in the
						// message.
						var isSignatureError = LorvevoRestClient.IsPresignedUrlSignatureError(webResponse, s3ResponseContent);
						if (isSignatureError)
						{
							errorCode = (int)LorvevoStatusCode.S3_PRESIGNEDURL_SIGNATURE_ERROR;
							errorMessage = "Presigned URL signature error - URL needs to be regenerated";
						}
						else
						{
							errorMessage = $"HTTP {(int)webResponse.StatusCode}: {s3ResponseContent}";
						}

						var responseData = new UploadResponse { ErrorCode = errorCode };

						// Log detailed S3 error information for debugging
						Console.WriteLine($"S3 Error - Status: {webResponse.StatusCode}, Message: {s3ResponseContent}, IsSignatureError: {isSignatureError}");

						// The storage status code is returned as is, not replaced by
						// InternalServerError.
						return new ResponseResultGeneric<UploadResponse>(webResponse.StatusCode, responseData, null, errorMessage, errorCode);
					}
					// A WebException without an HTTP response goes to the base handler.
					return ProcessUploadErrorResponse(webEx.Response);
				}
				else if (ex is IOException ioEx && (ioEx.Message.Contains("socket has been shut down") || ioEx.Message.Contains("transport connection")))
				{
					errorCode = (int)LorvevoStatusCode.SERVER_KO;
				}
				else if (ex is IOException || ex is HttpRequestException)
				{
					errorCode = (int)LorvevoStatusCode.MISSING_INTERNET_CONNECTION;
				}

				errorMessage = IsConnected ? DesktopStrings.transfer_window_upload_error : DesktopStrings.error_internet_connection;
				System.Console.WriteLine(ex.ToString());
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, errorMessage, errorCode);
			}
		}

		/// <summary>
		/// The base call works on a deserialized context that is serialized back afterwards, so any
		/// changes it makes reach the transfer whatever the result.
		/// </summary>
		public async Task<bool> RefreshPresignedMultipartUpload(FileToTransfer transfer, int partOffset, CancellationToken ct)
		{
			var uploadMultipart = JsonConvert.DeserializeObject<MultipartUploadContext>(transfer.MultipartUploadInfos);
			var res = await base.RefreshPresignedMultipartUpload(uploadMultipart, partOffset, ct);
			transfer.MultipartUploadInfos = JsonConvert.SerializeObject(uploadMultipart);
			return res;
		}

		// Helper method for individual part upload
		private async Task<int> UploadPart(FileToTransfer transfer, FileStream inputStream, Action<double> progressChangedCallback, int partOffset, int partSize, long totalUploaded, CancellationToken ct)
		{
			// Sends one part and returns the number of bytes it covered, or UPLOAD_KO as a
			// sentinel on any failure. Part n (zero-based) starts at byte n × partSize and the
			// last part may be shorter, e.g. a 25,000,000-byte file with 10,000,000-byte parts
			// ends with 5,000,000 bytes in part 2.
			var errorCode = (int)LorvevoStatusCode.UPLOAD_KO;
			try
			{
				// Read fresh on each call, so parts recorded by earlier calls and URLs changed by
				// a refresh are seen, including on the recursive retry.
				var uploadMultipart = JsonConvert.DeserializeObject<MultipartUploadContext>(transfer.MultipartUploadInfos);
				// UploadPartsURLs is indexed by zero-based part, while the part numbers recorded
				// below start at one.
				var request = WebRequest.Create(uploadMultipart.UploadPartsURLs[partOffset]) as HttpWebRequest;
				request.Method = WebRequestMethods.Http.Put;
				using (var requestStream = await request.GetRequestStreamAsync())
				{
					if (ct.IsCancellationRequested)
					{
						return (int)LorvevoStatusCode.UPLOAD_KO;
					}
					try
					{
						var buffer = new byte[8192];
						int bytesRead = 0;
						var toCopy = partSize;
						// The long cast keeps late offsets from overflowing int, e.g. part 300 of
						// 8,388,608-byte parts starts at 2,516,582,400.
						inputStream.Position = (long)partOffset * partSize;
						// toCopy bounds each read so no bytes of the next part are sent; a
						// zero-byte read at end of file ends the last, shorter part.
						while (toCopy > 0 && (bytesRead = await inputStream.ReadAsync(buffer, 0, Math.Min(buffer.Length, toCopy))) > 0)
						{
							if (ct.IsCancellationRequested || !IsConnected)
							{
								return (int)LorvevoStatusCode.UPLOAD_KO;
							}
							await requestStream.WriteAsync(buffer, 0, bytesRead, ct);
							// totalUploaded is a by-value parameter used only for progress; the
							// caller keeps its own total from the return value.
							totalUploaded += bytesRead;
							toCopy -= bytesRead;
							if (ct.IsCancellationRequested)
							{
								return (int)LorvevoStatusCode.UPLOAD_KO;
							}
							// Progress is measured against the whole file, so it continues from
							// earlier parts instead of restarting per part.
							var pourcent = ((double)totalUploaded / inputStream.Length);
							progressChangedCallback?.Invoke(pourcent);
						}
					}
					catch (IOException ioEx)
					{
						// A part cut short is not sent, so it is never recorded as uploaded.
						System.Console.WriteLine("Upload error with IOException: " + ioEx.Message);
						return (int)LorvevoStatusCode.UPLOAD_KO;
					}
				}
				if (ct.IsCancellationRequested)
				{
					return (int)LorvevoStatusCode.UPLOAD_KO;
				}

				// The part response is read synchronously, unlike the other requests in this
				// class.
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var responseStream = response.GetResponseStream())
				using (var reader = new StreamReader(responseStream))
				{
					var responseText = reader.ReadToEnd();
					// An error code from this header makes the success test below fail.
					if (response.Headers["x-amz-error-code"] != null)
					{
						errorCode = int.Parse(response.Headers["x-amz-error-code"]);
						var errorMessage = response.Headers["x-amz-error-message"];
					}
					if (response.StatusCode == HttpStatusCode.OK && errorCode == (int)LorvevoStatusCode.UPLOAD_KO)
					{
						var checksum = response.Headers["ETag"].Trim('"');
						// Part numbers are one-based and appended in order;
						// MultipartUploadToS3WithProgress resumes at UploadedParts.Count, so the
						// list length is the next part to send.
						uploadMultipart.UploadedParts.Add(new UploadedPart { PartNumber = partOffset + 1, Etag = checksum });
						transfer.MultipartUploadInfos = JsonConvert.SerializeObject(uploadMultipart);
						// Stream position minus the part's start gives the bytes sent, e.g.
						// 5,000,000 for the short last part above.
						return (int)(inputStream.Position - (long)partOffset * partSize);
					}

					// On a signature error the URLs are refreshed from this part onward;
					// isSignatureError is then reused to mean the refresh succeeded.
					var isSignatureError = LorvevoRestClient.IsPresignedUrlSignatureError(response, responseText);
					if (isSignatureError)
					{
						isSignatureError = await RefreshPresignedMultipartUpload(transfer, partOffset, ct);
					}
					if (isSignatureError)
					{
						// Each retry needs a new signature error and a successful refresh, so the
						// recursion stops once either fails.
						return await UploadPart(transfer, inputStream, progressChangedCallback, partOffset, partSize, totalUploaded, ct);
					}
					return (int)LorvevoStatusCode.UPLOAD_KO;
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("UploadPart failed: " + ex.Message);
				return (int)LorvevoStatusCode.UPLOAD_KO;
			}
		}

		/// <summary>
		/// Asks the base client to complete the multipart upload with the recorded parts,
		/// refreshing the presigned data at most once on a signature error; on the retry,
		/// retryingAfterRefresh makes the result return whatever it is.
		/// </summary>
		private async Task<ResponseResultGeneric<UploadResponse>> SendCompleteMultipartRequest(FileToTransfer upload, CancellationToken ct,
				bool retryingAfterRefresh = false)
		{
			var multipartUploadInfos = JsonConvert.DeserializeObject<MultipartUploadContext>(upload.MultipartUploadInfos);
			var responseGeneric = await base.SendCompleteMultipartUpload(upload.UploadId, multipartUploadInfos, ct);
			if (responseGeneric.StatusCode == HttpStatusCode.OK || retryingAfterRefresh)
			{
				return responseGeneric;
			}
			var isSignatureError = LorvevoRestClient.IsPresignedUrlSignatureError(responseGeneric.StatusCode, responseGeneric.Headers, responseGeneric.ErrorMessage);
			// UploadedParts.Count is the first unrecorded part; after a full upload it equals the
			// part count.
			if (isSignatureError && await RefreshPresignedMultipartUpload(upload, multipartUploadInfos.UploadedParts.Count, ct))
			{
				return await SendCompleteMultipartRequest(upload, ct, true);
			}
			Console.WriteLine($"S3 Error - Status: {responseGeneric.StatusCode}, Message: {responseGeneric.ErrorMessage}, IsSignatureError: {isSignatureError}");
			return responseGeneric;
		}

		// Multipart upload
		public async Task<ResponseResultGeneric<UploadResponse>> MultipartUploadToS3WithProgress(FileToTransfer upload, Action<double> progressChangedCallback, CancellationToken ct)
		{
			// Uploads the file part by part, skipping parts already recorded in
			// MultipartUploadInfos, then sends the completion request. Returns null as soon as a
			// part fails or is cancelled, leaving the recorded parts for a later resume.
			var errorCode = (int)LorvevoStatusCode.UPLOAD_KO;
			string errorMessage = null;
			try
			{
				if (string.IsNullOrEmpty(upload?.LocalFolderPath) || string.IsNullOrEmpty(upload.FileName))
				{
					return null;
				}
				var fi = new FileInfo(Path.Combine(upload.LocalFolderPath, upload.FileName));
				if (!fi.Exists)
				{
					return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, DesktopStrings.transfer_window_file_not_found);
				}
				// Initialize upload info in transfer object
				upload.FileSize = fi.Length;
				// Starting from BytesLoaded lets the running total of a resumed upload continue
				// from what earlier runs recorded.
				var totalBytesUploaded = (long)upload.BytesLoaded;
				using var inputStream = fi.OpenRead();

				// Allocate to handle resumed upload
				var multipartUploadInfos = JsonConvert.DeserializeObject<MultipartUploadContext>(upload.MultipartUploadInfos);
				multipartUploadInfos.Etag = inputStream.GetMd5Checksum();
				// Example: a 25,000,000-byte file with 10,000,000-byte parts needs Ceiling(2.5) =
				// 3 parts.
				var partCount = Math.Ceiling((double)inputStream.Length / multipartUploadInfos.PartsSize);
				for (var partOffset = multipartUploadInfos.UploadedParts.Count; partOffset < partCount; partOffset++)
				{
					var uploadedSize = await UploadPart(upload, inputStream, progressChangedCallback, partOffset, (int)multipartUploadInfos.PartsSize, totalBytesUploaded, ct);
					// UPLOAD_KO is UploadPart's failure sentinel; null tells the caller to stop
					// without an error result.
					if (uploadedSize == (int)LorvevoStatusCode.UPLOAD_KO)
					{
						return null;
					}
					totalBytesUploaded += uploadedSize;
					upload.BytesLoaded += uploadedSize;
				}
				inputStream?.Dispose();

				return await SendCompleteMultipartRequest(upload, ct);
			}
			catch (Exception ex)
			{
				// Part failures are caught inside UploadPart, so this handles errors from reading
				// the file, the checksum or the completion step; a WebException keeps UPLOAD_KO.
				if (ex is IOException ioEx && (ioEx.Message.Contains("socket has been shut down") || ioEx.Message.Contains("transport connection")))
				{
					errorCode = (int)LorvevoStatusCode.SERVER_KO;
				}
				else if (ex is IOException || ex is HttpRequestException)
				{
					errorCode = (int)LorvevoStatusCode.MISSING_INTERNET_CONNECTION;
				}

				errorMessage = IsConnected ? DesktopStrings.transfer_window_upload_error : DesktopStrings.error_internet_connection;
				System.Console.WriteLine(ex.ToString());
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, errorMessage, errorCode);
			}
		}

		/// <summary>
		/// Downloads into a .dwn file beside the target and resumes from whatever that file already
		/// holds through an HTTP Range request; only a fully read stream is renamed to the final
		/// name.
		/// </summary>
		public async Task<ResponseResultGeneric<string>> DownloadWithProgress(FileToTransfer download, Action<double> progressChangedCallback, CancellationToken ct)
		{
			var errorCode = (int)LorvevoStatusCode.DOWNLOAD_KO;
			FileStream fileStream = null;
			try
			{
				long chunkSize = 65536;
				// The total size is fetched before any bytes are requested and is the denominator
				// of every progress value.
				var fileSize = await GetDownloadSize(download.DownloadUrl);
				if (ct.IsCancellationRequested)
				{
					return null;
				}
				var directoryInfo = new DirectoryInfo(download.LocalFolderPath);
				if (!directoryInfo.Exists)
				{
					directoryInfo.Create();
				}

				// FileName is joined with LocalFolderPath, as for uploads; a full path is kept as is.
				var fileName = Path.Combine(download.LocalFolderPath, download.FileName);
				// Example: photo.jpg downloads into photo.dwn and is renamed back once complete.
				var tmpFileName = Path.ChangeExtension(fileName, ".dwn");
				// OpenOrCreate keeps bytes from an interrupted run; the file length becomes the
				// resume point and writing continues at its end.
				fileStream = File.Open(tmpFileName, FileMode.OpenOrCreate);
				var totalBytesRead = fileStream.Length;
				fileStream.Seek(0, SeekOrigin.End);

				var progress = (double)totalBytesRead / fileSize;
				progressChangedCallback?.Invoke(progress);

				var request = (HttpWebRequest)WebRequest.Create(download.DownloadUrl);
				request.Method = "GET";
				// Requests the resume point through the last byte, e.g. 4,000,000 bytes on disk of
				// 10,000,000 asks for bytes 4000000-9999999.
				request.AddRange(totalBytesRead, fileSize - 1);
				var response = (HttpWebResponse)await request.GetResponseAsync();
				if (ct.IsCancellationRequested)
				{
					fileStream?.Close();
					fileStream = null;
					return null;
				}
				using (var responseStream = response.GetResponseStream())
				{
					byte[] bytesInStream = new byte[chunkSize];
					int countBytes = 0;
					do
					{
						countBytes = await responseStream.ReadAsync(bytesInStream, 0, bytesInStream.Length);
						if (ct.IsCancellationRequested)
						{
							// Closing without deleting keeps the partial .dwn file, so the next
							// call resumes from it.
							fileStream.Close();
							return null;
						}
						if (countBytes > 0)
						{
							await fileStream.WriteAsync(bytesInStream, 0, countBytes);
							totalBytesRead += countBytes;
							progress = (double)totalBytesRead / fileSize;
						}
						// A cancellation after the last needed byte is ignored, so a finished
						// download is still renamed.
						if (ct.IsCancellationRequested)
						{
							if (totalBytesRead < fileSize)
							{
								fileStream.Close();
								return null;
							}
						}
						// Progress is reported after every read, including the final zero-byte
						// read that ends the loop.
						download.BytesLoaded = (int)totalBytesRead;
						progressChangedCallback?.Invoke(progress);
					}
					while (countBytes > 0);
				}
				// The file is closed before the rename, which happens only after the stream was
				// read to its end.
				fileStream.Close();
				File.Move(tmpFileName, fileName);
				return new ResponseResultGeneric<string>(HttpStatusCode.OK, null);
			}
			catch (Exception ex)
			{
				// The temp file is closed but not deleted, keeping its bytes for a resumed
				// attempt.
				fileStream?.Close();
				fileStream = null;
				HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
				// WebException is not an IOException, so HTTP errors reach the second branch,
				// which only takes over the server's status code.
				if (ex is IOException || ex is HttpRequestException)
				{
					errorCode = (int)LorvevoStatusCode.MISSING_INTERNET_CONNECTION;
				}
				else if (ex is WebException webEx)
				{
					if (webEx.Response != null && webEx.Response is HttpWebResponse webResponse)
					{
						statusCode = webResponse.StatusCode;
					}
				}
				var message = IsConnected ? DesktopStrings.transfer_window_download_error : DesktopStrings.error_internet_connection;

				System.Console.WriteLine(ex.ToString());
				return new ResponseResultGeneric<string>(statusCode, null, null, message, errorCode);
			}
		}

		/// <summary>
		/// Fetches the version XML as a string from AppHostUrlPath; any failure becomes an
		/// InternalServerError result with a generic message and code -1.
		/// </summary>
		public async Task<ResponseResultGeneric<string>> GetLatestVersionXml(CancellationToken ct = default, string xmlFileName = "AppVersion.xml")
		{
			try
			{
				var webClient = new WebClient();
				string result = await webClient.DownloadStringTaskAsync(new Uri(AppHostUrlPath + xmlFileName));
				return new ResponseResultGeneric<string>(HttpStatusCode.OK, result);
			}
			catch (Exception)
			{
				return new ResponseResultGeneric<string>(HttpStatusCode.InternalServerError, null, null, CommonStrings.toast_error_something_wrong, -1, true);
			}
		}
	}
}
