/*
 * Runs DesktopRestClient against the StandInServer fixture. It covers registration and login, the
 * session keys kept in MemoryPreferences, folders and albums, and three upload paths. It also
 * covers resuming a cancelled upload, downloads, logout on an unknown session and the version
 * file. Every test registers its own random e-mail. Upload tests write random bytes to photo.jpg
 * in a per-test folder, and AssertDownloadsBack downloads the album's single file and compares
 * bytes.
 */
using System.Net;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests;

/// <summary>DesktopRestClient, built as the apps build it, against the stand-in photo server.</summary>
[Collection("Database")] // one stand-in at a time: LORVEVO_API_URL is process-wide
public sealed class RestClientTests : IClassFixture<StandInServer>, IDisposable
{
	private readonly MemoryPreferences _prefs = new();
	private readonly DesktopRestClient _client;
	private readonly string _dir = Directory.CreateTempSubdirectory("lorvevo-rest").FullName;
	/// <summary>
	/// Set by the logout callback passed to the client.
	/// </summary>
	private bool _loggedOut;

	public RestClientTests(StandInServer server) => _client = new DesktopRestClient(_prefs, () => true, () => _loggedOut = true);

	public void Dispose() => Directory.Delete(_dir, true);

	private async Task<string> Register()
	{
		var email = Guid.NewGuid().ToString("N") + "@example.com";
		var register = await _client.RegisterUser(email, "secret", false, "en", default);
		Assert.Equal(HttpStatusCode.Created, register.StatusCode);
		Assert.False(string.IsNullOrEmpty(register.Result.SpaceName));
		return email;
	}

	private async Task<string> SignIn()
	{
		var email = await Register();
		Assert.True((await _client.Login(email, "secret", null, default)).Result);
		return email;
	}

	/// <summary>
	/// Signs in a new user and creates an Uploads album, so the album holds only this test's file,
	/// as Assert.Single later requires.
	/// </summary>
	private async Task<FileToTransfer> NewUpload(int size)
	{
		await SignIn();
		var album = await _client.CreateAlbum("Uploads", "", default);
		var bytes = new byte[size];
		Random.Shared.NextBytes(bytes);
		File.WriteAllBytes(Path.Combine(_dir, "photo.jpg"), bytes);
		return new FileToTransfer { LocalFolderPath = _dir, FileName = "photo.jpg", RemoteAlbumId = album.Result.Albumid };
	}

	private async Task AssertDownloadsBack(FileToTransfer upload)
	{
		var files = await _client.GetAllAlbumFiles(upload.RemoteAlbumId, MediaSorting.None, SortDirection.Ascending, default);
		var file = Assert.Single(files.Result.List);
		var target = Path.Combine(_dir, "down", file.Name);
		double progress = 0;
		// FileName here is the full target path; a later test passes the bare name and expects the
		// same place.
		var download = new FileToTransfer { DownloadUrl = file.Links.Original, LocalFolderPath = Path.GetDirectoryName(target), FileName = target };
		Assert.Equal(HttpStatusCode.OK, (await _client.DownloadWithProgress(download, p => progress = p, default)).StatusCode);
		// The last value the progress callback reports must be 1 once the download completes.
		Assert.Equal(1, progress);
		Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "photo.jpg")), File.ReadAllBytes(target));
	}

	[Fact]
	public async Task Login_stores_the_session_keys()
	{
		var email = await SignIn();
		// Login stores the e-mail and each session key below, and GetUserInfo then succeeds on
		// that stored session.
		Assert.Equal(email, _prefs.Values["user_email"]);
		foreach (var key in new[] { "session_id", "login_token", "login_type", "space_name", "guest_user" })
		{
			Assert.True(_prefs.ContainsKey(key), key);
		}
		Assert.Equal(HttpStatusCode.OK, (await _client.GetUserInfo(default)).StatusCode);
	}

	[Fact]
	public async Task A_wrong_password_is_refused_and_stores_nothing()
	{
		var login = await _client.Login(await Register(), "wrong", ct: default);
		Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
		Assert.False(login.Result);
		// Nothing is written on a failed login, and Register alone writes nothing either.
		Assert.Empty(_prefs.Values);
	}

	[Fact]
	public async Task Creates_a_folder_and_an_album_in_it_and_lists_both()
	{
		await SignIn();
		var folder = await _client.CreateFolder("Trips", "", default);
		Assert.Equal(HttpStatusCode.Created, folder.StatusCode);
		var album = await _client.CreateAlbum("Rome", folder.Result.FolderId, default);
		Assert.Equal(HttpStatusCode.Created, album.StatusCode);
		var folders = await _client.GetFolders("", FoldersSorting.Label, SortDirection.Ascending, default);
		Assert.Equal("Trips", Assert.Single(folders.Result.List).Label);
		var albums = await _client.GetLastAlbums(-1, folder.Result.FolderId, null, FoldersSorting.Label, SortDirection.Ascending, default);
		Assert.Equal(album.Result.Albumid, Assert.Single(albums.Result.List).Albumid);
	}

	/// <summary>
	/// 2.6 MB is used for the multipart path and 300 KB for the others; CreateUpload gets false
	/// only for the plain put.
	/// </summary>
	[Theory]
	[InlineData("put", 300_000)]
	[InlineData("presigned", 300_000)]
	[InlineData("multipart", 2_600_000)]
	public async Task Uploads_by_each_path_and_downloads_the_same_bytes(string path, int size)
	{
		var upload = await NewUpload(size);
		await _client.CreateUpload(upload, path != "put", default);
		var response = path switch
		{
			"put" => await _client.UploadWithProgress(upload, 0, null, default),
			"presigned" => await _client.UploadToS3WithProgress(upload, null, default),
			_ => await _client.MultipartUploadToS3WithProgress(upload, null, default)
		};
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		await AssertDownloadsBack(upload);
	}

	[Fact]
	public async Task A_cancelled_upload_returns_null_and_resumes_at_its_offset()
	{
		var upload = await NewUpload(500_000);
		await _client.CreateUpload(upload, false, default);
		var cts = new CancellationTokenSource();
		// The first progress callback cancels, so the upload stops part-way and returns null,
		// leaving BytesLoaded strictly between 0 and the full 500,000.
		Assert.Null(await _client.UploadWithProgress(upload, 0, _ => cts.Cancel(), cts.Token));
		Assert.InRange(upload.BytesLoaded, 1, 499_999);
		// Resumes from that offset, and the download check shows that both parts make up the
		// original bytes.
		var resumed = await _client.UploadWithProgress(upload, upload.BytesLoaded, null, default);
		Assert.Equal(HttpStatusCode.OK, resumed.StatusCode);
		await AssertDownloadsBack(upload);
	}

	[Fact]
	public async Task A_download_named_by_its_file_name_alone_lands_in_its_folder()
	{
		var upload = await NewUpload(3000);
		await _client.CreateUpload(upload, false, default);
		await _client.UploadWithProgress(upload, 0, null, default);
		var file = Assert.Single((await _client.GetAllAlbumFiles(upload.RemoteAlbumId, MediaSorting.None, SortDirection.Ascending, default)).Result.List);
		// Only the bare file name is given, so the client must place the file in LocalFolderPath.
		var download = new FileToTransfer { DownloadUrl = file.Links.Original, LocalFolderPath = Path.Combine(_dir, "down"), FileName = file.Name };
		Assert.Equal(HttpStatusCode.OK, (await _client.DownloadWithProgress(download, null, default)).StatusCode);
		Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "photo.jpg")), File.ReadAllBytes(Path.Combine(_dir, "down", "photo.jpg")));
	}

	[Fact]
	public async Task An_unknown_session_logs_out()
	{
		// No sign-in happens: the unknown session gets 401 and the client calls its logout
		// callback.
		_prefs.Set("session_id", "unknown");
		Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetUserInfo(default)).StatusCode);
		Assert.True(_loggedOut);
	}

	[Fact]
	public async Task The_version_check_reads_the_published_version_file()
	{
		using var http = new HttpClient();
		// Publishes the version file with a PUT to the client's AppHostUrlPath, sending the
		// X-API-KEY header, before the client reads it back.
		http.DefaultRequestHeaders.Add("X-API-KEY", "YOUR_API_KEY");
		(await http.PutAsync(_client.AppHostUrlPath + "MacAppVersion.xml", new StringContent("<version build=\"9999\" forceUpdate=\"true\"/>"))).EnsureSuccessStatusCode();

		Assert.Equal("<version build=\"9999\" forceUpdate=\"true\"/>", (await _client.GetLatestVersionXml(default, "MacAppVersion.xml")).Result);
	}
}
