using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Auth;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace Lorvevo.Services
{
	/// <summary>
	/// The photo server's REST API. Every call sends the API key and the session (the stored one,
	/// or the shared link's when one is given), returns a ResponseResultGeneric and never throws;
	/// a rejected stored session logs the user out.
	/// </summary>
	public abstract class LorvevoRestClient
	{
		/// <summary>
		/// When set, the API and the desktop tools are served from this address instead of the
		/// product's servers, e.g. a stand-in on http://127.0.0.1:5080.
		/// </summary>
		public const string ApiUrlVariable = "LORVEVO_API_URL";
		protected static string LocalServerUrl
		{
			get
			{
				var url = Environment.GetEnvironmentVariable(ApiUrlVariable);
				return string.IsNullOrEmpty(url) ? null : url.TrimEnd('/') + "/";
			}
		}
		private static readonly HttpClient SharedClient = new HttpClient();

		private readonly HttpClient _httpClient;
		private readonly IPreferences _appSettings;

		public abstract string ApiKey { get; }
		protected abstract bool IsConnected { get; }
		protected abstract Task Logout(bool expired = false);

		public LorvevoEnv Env { get; set; }
		public string EnvPrefix => Env == LorvevoEnv.PROD ? "" : Env.ToString().ToLowerInvariant() + ".";
		protected string BaseUrl => LocalServerUrl ?? $"https://api.{EnvPrefix}lorvevo.example/v1/";
		public string SessionId => _appSettings?.Get<string>("session_id", null, null);

		protected LorvevoRestClient(HttpMessageHandler handler, IPreferences appSettings)
		{
			_httpClient = handler == null ? SharedClient : new HttpClient(handler);
			_appSettings = appSettings;
		}

		private class ApiError
		{
			[JsonProperty("code")]
			public int Code { get; set; }

			[JsonProperty("message")]
			public string Message { get; set; }
		}

		private class LoginResponse
		{
			[JsonProperty("sessionid")]
			public string SessionId { get; set; }

			[JsonProperty("token")]
			public string Token { get; set; }

			[JsonProperty("logintype")]
			public string LoginType { get; set; }

			[JsonProperty("spacename")]
			public string SpaceName { get; set; }

			[JsonProperty("guest")]
			public bool Guest { get; set; }
		}

		private static T Decode<T>(string text)
		{
			try
			{
				return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
			}
			catch (JsonException)
			{
				return default(T);
			}
		}

		/// <summary>
		/// One API request. A 401 on the stored session calls Logout(true); a 401 on a login or on
		/// a shared link's session does not.
		/// </summary>
		protected async Task<ResponseResultGeneric<T>> Send<T>(HttpMethod method, string path, object body, CancellationToken ct, SessionInfo specificSession = null, bool withSession = true)
		{
			if (!IsConnected)
			{
				return new ResponseResultGeneric<T>(HttpStatusCode.ServiceUnavailable, default(T), null, DesktopStrings.error_internet_connection, (int)LorvevoStatusCode.MISSING_INTERNET_CONNECTION);
			}
			try
			{
				using (var request = new HttpRequestMessage(method, BaseUrl + path))
				{
					var session = withSession ? specificSession?.SessionId ?? SessionId : null;
					request.Headers.Add("X-API-KEY", ApiKey);
					if (!string.IsNullOrEmpty(session))
					{
						request.Headers.Add("x-sessionid", session);
					}
					if (body != null)
					{
						request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
					}
					using (var response = await _httpClient.SendAsync(request, ct))
					{
						var text = await response.Content.ReadAsStringAsync();
						if (response.IsSuccessStatusCode)
						{
							return new ResponseResultGeneric<T>(response.StatusCode, Decode<T>(text), response.Headers);
						}
						if (response.StatusCode == HttpStatusCode.Unauthorized && session != null && specificSession == null)
						{
							await Logout(true);
						}
						var error = Decode<ApiError>(text);
						return new ResponseResultGeneric<T>(response.StatusCode, default(T), response.Headers, error?.Message ?? text, error?.Code ?? 0);
					}
				}
			}
			catch (Exception ex)
			{
				var code = ct.IsCancellationRequested ? 0 : (int)(IsConnected ? LorvevoStatusCode.SERVER_KO : LorvevoStatusCode.MISSING_INTERNET_CONNECTION);
				return new ResponseResultGeneric<T>(HttpStatusCode.InternalServerError, default(T), null, ex.Message, code);
			}
		}

		// A null id is sent empty, so the call answers instead of throwing
		private static string Esc(string id) => Uri.EscapeDataString(id ?? "");

		private static string Query(params (string Key, object Value)[] pars)
		{
			return "?" + string.Join("&", pars.Where(p => p.Value != null).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value.ToString())));
		}

		/// <summary>
		/// Stores the session and the account keys that the apps read and remove on logout; a
		/// wrong password answers 401 and stores nothing.
		/// </summary>
		public async Task<ResponseResultGeneric<bool>> Login(string user, string password, string loginType = null, CancellationToken ct = default(CancellationToken))
		{
			var response = await Send<LoginResponse>(HttpMethod.Post, "auth/login", new { email = user, password, logintype = loginType }, ct, null, false);
			var login = response.Result;
			if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(login?.SessionId))
			{
				return new ResponseResultGeneric<bool>(response.StatusCode, false, response.Headers, response.ErrorMessage, response.ErrorCode);
			}
			_appSettings.Set("session_id", login.SessionId, null);
			_appSettings.Set("user_email", user, null);
			_appSettings.Set("login_token", login.Token, null);
			_appSettings.Set("login_type", login.LoginType, null);
			_appSettings.Set("space_name", login.SpaceName, null);
			_appSettings.Set("guest_user", login.Guest, null);
			return new ResponseResultGeneric<bool>(response.StatusCode, true, response.Headers);
		}

		public Task<ResponseResultGeneric<RegisterResponse>> RegisterUser(string email, string password, bool newsletter, string lang, CancellationToken ct)
			=> Send<RegisterResponse>(HttpMethod.Post, "auth/register", new { email, password, newsletter, lang }, ct, null, false);

		/// <summary>
		/// Ends the stored session on the server; the caller removes the stored keys. Passed as a
		/// specific session so that a 401 here does not call Logout again.
		/// </summary>
		public Task DeleteSessionId() => Send<object>(HttpMethod.Delete, "auth/session", null, CancellationToken.None, new SessionInfo { SessionId = SessionId });

		public Task<ResponseResultGeneric<SessionInfo>> GetSessionInfo(string sessionId, CancellationToken ct)
			=> Send<SessionInfo>(HttpMethod.Get, "sessions/" + Esc(sessionId), null, ct, null, false);

		public Task<ResponseResultGeneric<ExchangeData>> GetExchangeData(string id, CancellationToken ct)
			=> Send<ExchangeData>(HttpMethod.Get, "exchange/" + Esc(id), null, ct, null, false);

		public Task<ResponseResultGeneric<UserInfoResponse>> GetUserInfo(CancellationToken ct) => Send<UserInfoResponse>(HttpMethod.Get, "user", null, ct);

		public Task<ResponseResultGeneric<Subscription>> GetSubscription(CancellationToken ct) => Send<Subscription>(HttpMethod.Get, "user/subscription", null, ct);

		public Task<ResponseResultGeneric<StorageInfo>> GetStorage(CancellationToken ct) => Send<StorageInfo>(HttpMethod.Get, "user/storage", null, ct);

		/// <summary>
		/// Sub-folders of folderId ("" for the top level).
		/// </summary>
		public Task<ResponseResultGeneric<ListResult<FolderDetail>>> GetFolders(string folderId, FoldersSorting sorting, SortDirection direction, CancellationToken ct, SessionInfo specificSession = null)
			=> Send<ListResult<FolderDetail>>(HttpMethod.Get, "folders" + Query(("parent", folderId ?? ""), ("sort", sorting), ("dir", direction)), null, ct, specificSession);

		/// <summary>
		/// Albums of folderId ("" for the top level), at most count of them (-1 for all), those
		/// whose label contains search when it is given.
		/// </summary>
		public Task<ResponseResultGeneric<ListResult<AlbumDetail>>> GetLastAlbums(int count, string folderId, string search, FoldersSorting sorting, SortDirection direction, CancellationToken ct, SessionInfo specificSession = null)
			=> Send<ListResult<AlbumDetail>>(HttpMethod.Get, "albums" + Query(("folder", folderId ?? ""), ("limit", count), ("search", search), ("sort", sorting), ("dir", direction)), null, ct, specificSession);

		/// <summary>
		/// Every file of the album, page after page.
		/// </summary>
		public async Task<ResponseResultGeneric<ListResult<AlbumFile>>> GetAllAlbumFiles(string albumId, MediaSorting sorting, SortDirection direction, CancellationToken ct, SessionInfo specificSession = null)
		{
			const int pageSize = 200;
			var all = new List<AlbumFile>();
			while (true)
			{
				var page = await Send<ListResult<AlbumFile>>(HttpMethod.Get, $"albums/{Esc(albumId)}/files" + Query(("offset", all.Count), ("limit", pageSize), ("sort", sorting), ("dir", direction)), null, ct, specificSession);
				if (page.StatusCode != HttpStatusCode.OK || page.Result?.List == null)
				{
					return page;
				}
				all.AddRange(page.Result.List);
				if (page.Result.List.Count == 0 || all.Count >= page.Result.Total)
				{
					page.Result.List = all;
					return page;
				}
			}
		}

		public Task<ResponseResultGeneric<AlbumFile>> GetFile(string fileId, CancellationToken ct, SessionInfo specificSession = null)
			=> Send<AlbumFile>(HttpMethod.Get, "files/" + Esc(fileId), null, ct, specificSession);

		public Task<ResponseResultGeneric<AlbumStats>> GetAlbumStats(string albumId, CancellationToken ct)
			=> Send<AlbumStats>(HttpMethod.Get, $"albums/{Esc(albumId)}/stats", null, ct);

		public Task<ResponseResultGeneric<ListResult<AlbumFile>>> GetDeletedFilesFrom(CancellationToken ct, DateTime from)
			=> Send<ListResult<AlbumFile>>(HttpMethod.Get, "files/deleted" + Query(("from", new DateTimeOffset(from.ToUniversalTime()).ToUnixTimeSeconds())), null, ct);

		/// <summary>
		/// The files whose MD5 is among checksums, in the album or, when albumId is null, in the
		/// whole space.
		/// </summary>
		public Task<ResponseResultGeneric<ListResult<UploadedFile>>> GetUploadedFiles(List<string> checksums, string albumId, CancellationToken ct)
			=> Send<ListResult<UploadedFile>>(HttpMethod.Post, "files/uploaded", new { checksums, albumid = albumId }, ct);

		public Task<ResponseResultGeneric<FolderDetail>> CreateFolder(string name, string parentFolderId, CancellationToken ct)
			=> Send<FolderDetail>(HttpMethod.Post, "folders", new { label = name, parentid = parentFolderId ?? "" }, ct);

		public Task<ResponseResultGeneric<AlbumDetail>> CreateAlbum(string name, string folderId, CancellationToken ct)
			=> Send<AlbumDetail>(HttpMethod.Post, "albums", new { label = name, folderid = folderId ?? "" }, ct);

		public Task<ResponseResultGeneric<object>> UpdateFolder(string folderId, FolderUpdate update, CancellationToken ct)
			=> Send<object>(HttpMethod.Put, "folders/" + Esc(folderId), update, ct);

		public Task<ResponseResultGeneric<object>> UpdateAlbum(string albumId, AlbumUpdate update, CancellationToken ct)
			=> Send<object>(HttpMethod.Put, "albums/" + Esc(albumId), update, ct);

		public Task<ResponseResultGeneric<object>> UpdateFile(string fileId, string albumId, FileUpdate update, CancellationToken ct)
			=> Send<object>(HttpMethod.Put, $"albums/{Esc(albumId)}/files/{Esc(fileId)}", update, ct);

		public Task<ResponseResultGeneric<object>> DeleteFile(string albumId, string fileId, CancellationToken ct)
			=> Send<object>(HttpMethod.Delete, $"albums/{Esc(albumId)}/files/{Esc(fileId)}", null, ct);

		public Task<ResponseResultGeneric<CopiedFile>> CopyFileToAlbum(string fileName, string fileId, string fromAlbumId, string toAlbumId, CancellationToken ct)
			=> Send<CopiedFile>(HttpMethod.Post, $"albums/{Esc(toAlbumId)}/files", new { name = fileName, fileid = fileId, fromalbumid = fromAlbumId }, ct);

		/// <summary>
		/// Opens an upload of the transfer's local file into its RemoteAlbumId and fills Endpoint
		/// and UploadId, plus MultipartUploadInfos when the server asks for a multipart upload.
		/// Without presigned the file goes through UploadWithProgress; with it, through
		/// UploadToS3WithProgress, or MultipartUploadToS3WithProgress when MultipartUploadInfos is
		/// set.
		/// </summary>
		public async Task<ResponseResultGeneric<UploadResponse>> CreateUpload(FileToTransfer upload, bool presigned, CancellationToken ct)
		{
			var path = Path.Combine(upload.LocalFolderPath ?? "", upload.FileName ?? "");
			if (!File.Exists(path))
			{
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, DesktopStrings.transfer_window_file_not_found, (int)LorvevoStatusCode.UPLOAD_KO);
			}
			var size = new FileInfo(path).Length;
			var response = await Send<UploadResponse>(HttpMethod.Post, "uploads", new { albumid = upload.RemoteAlbumId, name = upload.FileName, size, presigned }, ct);
			if (response.Result != null)
			{
				upload.UploadId = response.Result.Uploadid;
				upload.Endpoint = response.Result.Endpoint;
				upload.MultipartUploadInfos = response.Result.Multipart == null ? null : JsonConvert.SerializeObject(response.Result.Multipart);
			}
			return response;
		}

		/// <summary>
		/// Replaces the context's part URLs with fresh ones from the server, from part partOffset
		/// on.
		/// </summary>
		public async Task<bool> RefreshPresignedMultipartUpload(MultipartUploadContext uploadMultipart, int partOffset, CancellationToken ct)
		{
			var response = await Send<MultipartUploadContext>(HttpMethod.Post, $"uploads/{Esc(uploadMultipart.UploadId)}/refresh" + Query(("from", partOffset)), null, ct);
			if (response.StatusCode != HttpStatusCode.OK || response.Result?.UploadPartsURLs == null)
			{
				return false;
			}
			uploadMultipart.UploadPartsURLs = response.Result.UploadPartsURLs;
			return true;
		}

		public Task<ResponseResultGeneric<UploadResponse>> SendCompleteMultipartUpload(string uploadId, MultipartUploadContext uploadMultipart, CancellationToken ct)
			=> Send<UploadResponse>(HttpMethod.Post, $"uploads/{Esc(uploadId)}/complete", uploadMultipart, ct);

		/// <summary>
		/// The answer to a failed upload request; a rejected session logs the user out.
		/// </summary>
		protected ResponseResultGeneric<UploadResponse> ProcessUploadErrorResponse(WebResponse response)
		{
			if (!(response is HttpWebResponse httpResponse))
			{
				return new ResponseResultGeneric<UploadResponse>(HttpStatusCode.InternalServerError, null, null, IsConnected ? DesktopStrings.transfer_window_upload_error : DesktopStrings.error_internet_connection,
					(int)(IsConnected ? LorvevoStatusCode.UPLOAD_KO : LorvevoStatusCode.MISSING_INTERNET_CONNECTION));
			}
			string text = null;
			try
			{
				using (var reader = new StreamReader(httpResponse.GetResponseStream()))
				{
					text = reader.ReadToEnd();
				}
			}
			catch (Exception)
			{
			}
			if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
			{
				_ = Logout(true);
			}
			var error = Decode<ApiError>(text);
			var errorCode = error?.Code ?? (int)LorvevoStatusCode.UPLOAD_KO;
			return new ResponseResultGeneric<UploadResponse>(httpResponse.StatusCode, new UploadResponse { ErrorCode = errorCode }, null, error?.Message ?? DesktopStrings.transfer_window_upload_error, errorCode);
		}

		private static bool IsSignatureErrorText(string text)
		{
			return text != null && (text.Contains("SignatureDoesNotMatch") || text.Contains("Request has expired"));
		}

		/// <summary>
		/// True when storage refused a presigned URL because its signature is wrong or expired.
		/// </summary>
		public static bool IsPresignedUrlSignatureError(HttpWebResponse response, string content)
		{
			return response?.StatusCode == HttpStatusCode.Forbidden && (IsSignatureErrorText(content) || IsSignatureErrorText(response.Headers["x-amz-error-code"]));
		}

		public static bool IsPresignedUrlSignatureError(HttpStatusCode statusCode, HttpResponseHeaders headers, string errorMessage)
		{
			IEnumerable<string> codes = null;
			return statusCode == HttpStatusCode.Forbidden && (IsSignatureErrorText(errorMessage) || headers?.TryGetValues("x-amz-error-code", out codes) == true && codes.Any(IsSignatureErrorText));
		}

		/// <summary>
		/// Size in bytes of the resource at url, 0 when it can't be read.
		/// </summary>
		protected async Task<long> GetDownloadSize(string url)
		{
			try
			{
				using (var request = new HttpRequestMessage(HttpMethod.Head, url))
				using (var response = await _httpClient.SendAsync(request))
				{
					return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
				}
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
		{
			{ "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "gif", "image/gif" }, { "bmp", "image/bmp" },
			{ "tif", "image/tiff" }, { "tiff", "image/tiff" }, { "webp", "image/webp" }, { "heic", "image/heic" }, { "heif", "image/heif" },
			{ "mp4", "video/mp4" }, { "m4v", "video/x-m4v" }, { "mov", "video/quicktime" }, { "avi", "video/x-msvideo" }, { "wmv", "video/x-ms-wmv" },
			{ "mpg", "video/mpeg" }, { "mpeg", "video/mpeg" }, { "3gp", "video/3gpp" }, { "mts", "video/mp2t" }, { "m2ts", "video/mp2t" }, { "flv", "video/x-flv" }
		};

		protected string GetMimeTypeFromExtension(string extension)
		{
			return MimeTypes.TryGetValue(extension?.TrimStart('.').ToLowerInvariant() ?? "", out var mime) ? mime : "application/octet-stream";
		}
	}
}
