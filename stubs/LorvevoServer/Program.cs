/*
 * Stand-in for the Lorvevo photo server, which can't be had here: the REST API that
 * the core's LorvevoRestClient and DesktopRestClient call (accounts, sessions, folders, albums,
 * files, uploads with their storage URLs, downloads, link exchange data and the published desktop
 * files: version XML and installers), written from those calls. Everything is held in memory until the process ends.
 * Start: dotnet run --project stubs/LorvevoServer -- --urls http://127.0.0.1:5080
 * and point the client at it with LORVEVO_API_URL=http://127.0.0.1:5080
 */
using System.Security.Cryptography;
using System.Xml.Linq;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = Environment.GetEnvironmentVariable("LORVEVO_API_KEY") ?? "YOUR_API_KEY";
const long PartSize = 1 << 20;
var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, string>();
var folders = new Dictionary<string, Folder>();
var albums = new Dictionary<string, Album>();
var files = new Dictionary<string, StoredFile>();
var uploads = new Dictionary<string, Upload>();
var published = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

string NewId() => Guid.NewGuid().ToString("N")[..12];
string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
string Root(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";
string Q(HttpContext c, string key) => c.Request.Query[key].ToString();
IResult Error(int status, int code, string message) => Results.Json(new { code, message }, statusCode: status);
IResult Created(object body) => Results.Json(body, statusCode: 201);
IResult SignatureError() => Results.Content("<Error><Code>SignatureDoesNotMatch</Code><Message>Request has expired or the signature does not match</Message></Error>", "application/xml", null, 403);

// Runs f under the lock for the user of the request's session: 403 on a wrong API key, 401 on an unknown session.
IResult Api(HttpContext c, Func<string, IResult> f, bool session = true)
{
	if (c.Request.Headers["X-API-KEY"] != apiKey) return Error(403, 1, "Invalid API key");
	lock (gate)
	{
		string user = null;
		if (session && !sessions.TryGetValue(c.Request.Headers["x-sessionid"].ToString(), out user)) return Error(401, 2, "Unknown or expired session");
		return f(user);
	}
}

IEnumerable<T> Sorted<T>(HttpContext c, IEnumerable<T> items, Func<T, string> label, Func<T, DateTime> date)
{
	var sorted = Q(c, "sort").Contains("date", StringComparison.OrdinalIgnoreCase) ? items.OrderBy(date) : items.OrderBy(label, StringComparer.OrdinalIgnoreCase);
	return Q(c, "dir").StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? sorted.Reverse() : sorted;
}

object FileJson(HttpContext c, StoredFile f)
{
	var link = Root(c) + $"download/{f.Id}?token={f.Token}";
	return new { fileid = f.Id, name = f.Name, size = f.Data.Length, checksum = new { checksumstr = f.Md5, fileid = f.Id }, links = new { original = link, small = link } };
}

IEnumerable<StoredFile> AlbumFiles(string albumId) => files.Values.Where(f => f.AlbumId == albumId && f.Deleted == null).OrderBy(f => f.Created);

object AlbumJson(HttpContext c, Album a)
{
	var cover = AlbumFiles(a.Id).FirstOrDefault();
	return new
	{
		albumid = a.Id, label = a.Label, sortingkey = a.SortingKey, sortingtype = a.SortingType, publicationdate = new DateTimeOffset(a.Date).ToUnixTimeSeconds(),
		shared = false, soundid = (string)null, accessrules = new { download = true }, covers = new { medium = cover == null ? null : Root(c) + $"download/{cover.Id}?token={cover.Token}" }
	};
}

StoredFile Register(Upload up, byte[] data)
{
	var f = new StoredFile { Id = NewId(), AlbumId = up.AlbumId, Owner = up.Owner, Name = up.Name, Data = data, Md5 = Md5(data), Token = NewId() };
	files[f.Id] = f;
	uploads.Remove(up.Id);
	return f;
}

string Sign(Upload up)
{
	up.SigExpires = DateTime.UtcNow.AddMinutes(15);
	return up.Sig = NewId();
}

List<string> PartUrls(HttpContext c, Upload up)
{
	var sig = Sign(up);
	return Enumerable.Range(1, (int)((up.Size + PartSize - 1) / PartSize)).Select(n => Root(c) + $"storage/{up.Id}/{n}?sig={sig}").ToList();
}

async Task<byte[]> ReadBody(HttpContext c)
{
	using var ms = new MemoryStream();
	await c.Request.Body.CopyToAsync(ms);
	return ms.ToArray();
}

// Accounts and sessions
app.MapPost("auth/register", (HttpContext c, Credentials b) => Api(c, _ =>
{
	if (string.IsNullOrEmpty(b.Email) || !b.Email.Contains('@')) return Error(400, 82, "The e-mail address is not valid.");
	if (string.IsNullOrEmpty(b.Password)) return Error(400, 80, "A password is required");
	if (accounts.ContainsKey(b.Email)) return Error(400, 81, "This email is already used");
	var space = b.Email.Split('@')[0] + (accounts.Count + 1);
	accounts[b.Email] = new Account { Password = b.Password, SpaceName = space, DiskSpace = 5120, Lang = b.Lang };
	return Created(new { spacename = space, privateurl = Root(c) + "users/" + space });
}, false));

app.MapPost("auth/login", (HttpContext c, Credentials b) => Api(c, _ =>
{
	if (b.Email == null || !accounts.TryGetValue(b.Email, out var account) || account.Password != b.Password) return Error(401, 3, "Wrong email or password");
	var sid = NewId();
	sessions[sid] = b.Email;
	return Results.Json(new { sessionid = sid, token = NewId(), logintype = b.LoginType ?? "email", spacename = account.SpaceName, guest = false });
}, false));

// Ending a session that is already gone is no error, so a logout never loops on a 401.
app.MapDelete("auth/session", (HttpContext c) => Api(c, _ => Results.Json(new { removed = sessions.Remove(c.Request.Headers["x-sessionid"].ToString()) }), false));

app.MapGet("sessions/{id}", (HttpContext c, string id) => Api(c, _ =>
	sessions.TryGetValue(id, out var user) ? Results.Json(new { sessionid = id, user = new { email = user } }) : Error(404, 4, "Unknown session"), false));

app.MapGet("user", (HttpContext c) => Api(c, u => Results.Json(new { firstname = u.Split('@')[0], lastname = "", avatars = new { @default = (string)null } })));

app.MapGet("user/subscription", (HttpContext c) => Api(c, u => Results.Json(new { diskspace = accounts[u].DiskSpace, storagetype = 0 })));

app.MapGet("user/storage", (HttpContext c) => Api(c, u => Results.Json(new { totalspaceused = files.Values.Where(f => f.Owner == u && f.Deleted == null).Sum(f => (long)f.Data.Length) })));

// Folders and albums
app.MapGet("folders", (HttpContext c) => Api(c, u =>
{
	var list = Sorted(c, folders.Values.Where(f => f.Owner == u && f.ParentId == Q(c, "parent")), f => f.Label, f => f.Created).Select(f => new { folderid = f.Id, label = f.Label }).ToList();
	return Results.Json(new { list, total = list.Count });
}));

app.MapPost("folders", (HttpContext c, Item b) => Api(c, u =>
{
	var parent = b.ParentId ?? "";
	if (string.IsNullOrWhiteSpace(b.Label) || parent != "" && !(folders.TryGetValue(parent, out var p) && p.Owner == u)) return Error(400, 10, "Invalid folder");
	var f = new Folder { Id = NewId(), ParentId = parent, Label = b.Label, Owner = u };
	folders[f.Id] = f;
	return Created(new { folderid = f.Id, label = f.Label });
}));

app.MapPut("folders/{id}", (HttpContext c, string id, Item b) => Api(c, u =>
{
	if (!folders.TryGetValue(id, out var f) || f.Owner != u) return Error(404, 11, "Unknown folder");
	var move = b.Move == "inside" && b.ReferenceId != null && b.ReferenceId != f.ParentId;
	if (move && b.ReferenceId != "" && !(folders.TryGetValue(b.ReferenceId, out var target) && target.Owner == u)) return Error(404, 11, "Unknown folder");
	if (!move && (b.Label == null || b.Label == f.Label)) return Error(400, 12, "Nothing to change");
	if (move) f.ParentId = b.ReferenceId;
	f.Label = b.Label ?? f.Label;
	return Results.Json(new { folderid = f.Id, label = f.Label });
}));

app.MapGet("albums", (HttpContext c) => Api(c, u =>
{
	var found = albums.Values.Where(a => a.Owner == u && a.FolderId == Q(c, "folder") && a.Label.Contains(Q(c, "search"), StringComparison.OrdinalIgnoreCase));
	var all = Sorted(c, found, a => a.Label, a => a.Date).ToList();
	var limit = int.TryParse(Q(c, "limit"), out var l) && l >= 0 ? l : all.Count;
	return Results.Json(new { list = all.Take(limit).Select(a => AlbumJson(c, a)).ToList(), total = all.Count });
}));

app.MapPost("albums", (HttpContext c, Item b) => Api(c, u =>
{
	var folder = b.FolderId ?? "";
	if (string.IsNullOrWhiteSpace(b.Label) || folder != "" && !(folders.TryGetValue(folder, out var f) && f.Owner == u)) return Error(400, 20, "Invalid album");
	var a = new Album { Id = NewId(), FolderId = folder, Label = b.Label, Owner = u };
	albums[a.Id] = a;
	return Created(AlbumJson(c, a));
}));

Album OwnAlbum(string id, string user) => albums.TryGetValue(id, out var a) && a.Owner == user ? a : null;

app.MapGet("albums/{id}/stats", (HttpContext c, string id) => Api(c, u =>
	OwnAlbum(id, u) is { } a ? Results.Json(new { label = a.Label, date = a.Date, sortingkey = a.SortingKey, sortingtype = a.SortingType }) : Error(404, 21, "Unknown album")));

app.MapPut("albums/{id}", (HttpContext c, string id, Item b) => Api(c, u =>
{
	if (OwnAlbum(id, u) is not { } a) return Error(404, 21, "Unknown album");
	(a.Label, a.SortingKey, a.SortingType) = (b.Label ?? a.Label, b.SortingKey ?? a.SortingKey, b.SortingType ?? a.SortingType);
	if (b.Date != default) a.Date = b.Date;
	return Results.Json(AlbumJson(c, a));
}));

// Files
app.MapGet("albums/{id}/files", (HttpContext c, string id) => Api(c, u =>
{
	if (OwnAlbum(id, u) == null) return Error(404, 21, "Unknown album");
	var all = AlbumFiles(id).ToList();
	int.TryParse(Q(c, "offset"), out var offset);
	var limit = int.TryParse(Q(c, "limit"), out var l) ? l : all.Count;
	return Results.Json(new { list = all.Skip(offset).Take(limit).Select(f => FileJson(c, f)).ToList(), total = all.Count });
}));

app.MapPost("albums/{id}/files", (HttpContext c, string id, Item b) => Api(c, u =>
{
	if (OwnAlbum(id, u) == null || !files.TryGetValue(b.FileId ?? "", out var src) || src.Owner != u || src.Deleted != null) return Error(404, 30, "Unknown album or file");
	var copy = new StoredFile { Id = NewId(), AlbumId = id, Owner = u, Name = b.Name ?? src.Name, Data = src.Data, Md5 = src.Md5, Token = NewId() };
	files[copy.Id] = copy;
	return Created(new { fileid = copy.Id });
}));

StoredFile AlbumFile(string albumId, string fileId, string user) => files.TryGetValue(fileId, out var f) && f.AlbumId == albumId && f.Owner == user && f.Deleted == null ? f : null;

app.MapPut("albums/{albumId}/files/{fileId}", (HttpContext c, string albumId, string fileId, Item b) => Api(c, u =>
{
	if (AlbumFile(albumId, fileId, u) is not { } f) return Error(404, 31, "Unknown file");
	if (string.IsNullOrEmpty(b.Name) || b.Name == f.Name) return Error(400, 32, "Nothing to change");
	f.Name = b.Name;
	return Results.Json(FileJson(c, f));
}));

app.MapDelete("albums/{albumId}/files/{fileId}", (HttpContext c, string albumId, string fileId) => Api(c, u =>
{
	if (AlbumFile(albumId, fileId, u) is not { } f) return Error(404, 31, "Unknown file");
	f.Deleted = DateTime.UtcNow;
	return Results.Json(new { fileid = f.Id });
}));

app.MapGet("files/deleted", (HttpContext c) => Api(c, u =>
{
	var from = DateTimeOffset.FromUnixTimeSeconds(long.TryParse(Q(c, "from"), out var s) ? s : 0).UtcDateTime;
	var list = files.Values.Where(f => f.Owner == u && f.Deleted >= from).Select(f => FileJson(c, f)).ToList();
	return Results.Json(new { list, total = list.Count });
}));

app.MapGet("files/{id}", (HttpContext c, string id) => Api(c, u =>
	files.TryGetValue(id, out var f) && f.Owner == u && f.Deleted == null ? Results.Json(FileJson(c, f)) : Error(404, 31, "Unknown file")));

app.MapPost("files/uploaded", (HttpContext c, Item b) => Api(c, u =>
{
	var list = files.Values.Where(f => f.Owner == u && f.Deleted == null && (b.AlbumId == null || f.AlbumId == b.AlbumId) && b.Checksums?.Contains(f.Md5) == true)
		.Select(f => new { checksum = new { checksumstr = f.Md5, fileid = f.Id } }).ToList();
	return Results.Json(new { list, total = list.Count });
}));

// What a shared link names: a new session of the owner and the album, folder or file of that id.
app.MapGet("exchange/{id}", (HttpContext c, string id) => Api(c, _ =>
{
	var (owner, item) = albums.TryGetValue(id, out var a) ? (a.Owner, new XElement("album", new XAttribute("id", a.Id), new XAttribute("label", Uri.EscapeDataString(a.Label))))
		: folders.TryGetValue(id, out var f) ? (f.Owner, new XElement("folder", new XAttribute("id", f.Id), new XAttribute("label", Uri.EscapeDataString(f.Label))))
		: files.TryGetValue(id, out var file) ? (file.Owner, new XElement("files", new XElement("file", new XAttribute("id", file.Id), new XAttribute("albumID", file.AlbumId)))) : (null, null);
	if (owner == null) return Error(404, 40, "Unknown link");
	var sid = NewId();
	sessions[sid] = owner;
	return Results.Json(new { data = new XElement("data", new XElement("session", new XAttribute("id", sid)), item).ToString(SaveOptions.DisableFormatting) });
}, false));

// Uploads: through the API (chunked PUT, resumable with Content-Range), or presigned storage URLs, single or multipart.
app.MapPost("uploads", (HttpContext c, Item b) => Api(c, u =>
{
	if (OwnAlbum(b.AlbumId ?? "", u) == null || string.IsNullOrEmpty(b.Name) || b.Size < 0) return Error(400, 50, "Invalid upload");
	var up = new Upload { Id = NewId(), AlbumId = b.AlbumId, Owner = u, Name = b.Name, Size = b.Size, Data = new byte[b.Size] };
	uploads[up.Id] = up;
	if (!b.Presigned) return Created(new { uploadid = up.Id, endpoint = Root(c) + "upload" });
	if (up.Size <= PartSize) return Created(new { uploadid = up.Id, endpoint = Root(c) + $"storage/{up.Id}?sig={Sign(up)}" });
	return Created(new { uploadid = up.Id, multipart = new { uploadid = up.Id, partssize = PartSize, uploadpartsurls = PartUrls(c, up), uploadedparts = Array.Empty<object>() } });
}));

app.MapPut("upload", async (HttpContext c) =>
{
	Upload up = null;
	var denied = Api(c, u => uploads.TryGetValue(c.Request.Headers["x-uploadid"].ToString(), out up) && up.Owner == u && up.AlbumId == c.Request.Headers["x-albumid"] && up.Sig == null ? null : Error(404, 51, "Unknown upload"));
	if (denied != null) return denied;
	var range = c.Request.Headers.ContentRange.ToString();
	var pos = range.StartsWith("bytes ") ? long.Parse(range[6..range.IndexOf('-')]) : 0;
	// A resumed body may arrive while the end of the interrupted one is still being read.
	for (var i = 0; i < 100 && Interlocked.Read(ref up.Received) < pos; i++) await Task.Delay(20);
	if (up.Received < pos) return Error(416, 52, $"The server holds {up.Received} bytes");
	var buffer = new byte[65536];
	try
	{
		int n;
		while ((n = await c.Request.Body.ReadAsync(buffer)) > 0)
		{
			lock (gate)
			{
				Array.Copy(buffer, 0, up.Data, pos, Math.Max(0, Math.Min(n, up.Size - pos)));
				pos += n;
				up.Received = Math.Max(up.Received, Math.Min(pos, up.Size));
			}
		}
	}
	catch (Exception) { } // an interrupted body keeps what arrived, so the upload can resume
	lock (gate)
	{
		if (up.Received < up.Size) return Results.Json(new { uploadid = up.Id, received = up.Received });
		return Results.Json(new { checksum = Register(up, up.Data).Md5, uploadid = up.Id });
	}
});

app.MapPut("storage/{id}/{part?}", async (HttpContext c, string id, int? part) =>
{
	Upload up;
	lock (gate) if (!uploads.TryGetValue(id, out up) || up.Sig != Q(c, "sig") || DateTime.UtcNow > up.SigExpires) return SignatureError();
	var data = await ReadBody(c);
	lock (gate)
	{
		if (part == null && data.Length != up.Size) return Error(400, 53, "Size differs from the upload's");
		var etag = part == null ? Register(up, data).Md5 : Md5(data);
		if (part != null) up.Parts[part.Value] = data;
		c.Response.Headers.ETag = $"\"{etag}\"";
		return Results.Ok();
	}
});

app.MapPost("uploads/{id}/refresh", (HttpContext c, string id) => Api(c, u =>
	uploads.TryGetValue(id, out var up) && up.Owner == u && up.Sig != null ? Results.Json(new { uploadid = id, partssize = PartSize, uploadpartsurls = PartUrls(c, up) }) : Error(404, 51, "Unknown upload")));

app.MapPost("uploads/{id}/complete", (HttpContext c, string id, Completion b) => Api(c, u =>
{
	if (!uploads.TryGetValue(id, out var up) || up.Owner != u) return Error(404, 51, "Unknown upload");
	var parts = (b.UploadedParts ?? new()).OrderBy(p => p.PartNumber).ToList();
	if (parts.Select(p => p.PartNumber).SequenceEqual(Enumerable.Range(1, up.Parts.Count)) == false || parts.Any(p => Md5(up.Parts[p.PartNumber]) != p.Etag)) return Error(400, 54, "Parts differ from the stored ones");
	var data = parts.SelectMany(p => up.Parts[p.PartNumber]).ToArray();
	if (data.Length != up.Size || b.Etag != null && b.Etag != Md5(data)) return Error(400, 55, "The assembled file differs from the upload's");
	return Results.Json(new { checksum = Register(up, data).Md5, uploadid = id });
}));

app.MapMethods("download/{id}", new[] { "GET", "HEAD" }, (string id, string token) =>
{
	lock (gate) return files.TryGetValue(id, out var f) && f.Token == token ? Results.File(f.Data, "application/octet-stream", enableRangeProcessing: true) : Results.StatusCode(403);
});

// Desktop files: PUT publishes the body as the file of that name (API key needed), the version XML files and the
// installers alike; GET serves what was published.
app.MapPut("tools/desktop/{name}", async (HttpContext c, string name) =>
{
	var data = await ReadBody(c);
	return Api(c, _ =>
	{
		published[name] = data;
		return Results.Json(new { name, size = data.Length });
	}, false);
}).WithMetadata(new Microsoft.AspNetCore.Mvc.DisableRequestSizeLimitAttribute()); // installers may pass Kestrel's 30 MB default

app.MapGet("tools/desktop/{name}", (string name) =>
{
	lock (gate) return published.TryGetValue(name, out var data) ? Results.File(data, name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "application/xml" : "application/octet-stream") : Results.NotFound();
});

app.Run();

class Account { public string Password, SpaceName, Lang; public long DiskSpace; }
class Folder { public string Id, ParentId, Label, Owner; public DateTime Created = DateTime.UtcNow; }
class Album { public string Id, FolderId, Label, Owner, SortingKey = "date", SortingType = "desc"; public DateTime Date = DateTime.UtcNow; }
class StoredFile { public string Id, AlbumId, Owner, Name, Md5, Token; public byte[] Data; public DateTime Created = DateTime.UtcNow; public DateTime? Deleted; }
class Upload { public string Id, AlbumId, Owner, Name, Sig; public long Size, Received; public byte[] Data; public DateTime SigExpires; public Dictionary<int, byte[]> Parts = new(); }
class Credentials { public string Email { get; set; } public string Password { get; set; } public string LoginType { get; set; } public string Lang { get; set; } }
class Item
{
	public string Label { get; set; } public string Name { get; set; } public string ParentId { get; set; } public string FolderId { get; set; } public string AlbumId { get; set; }
	public string FileId { get; set; } public string ReferenceId { get; set; } public string Move { get; set; } public string SortingKey { get; set; } public string SortingType { get; set; }
	public DateTime Date { get; set; } public long Size { get; set; } public bool Presigned { get; set; } public List<string> Checksums { get; set; }
}
class Completion { public List<Part> UploadedParts { get; set; } public string Etag { get; set; } }
class Part { public int PartNumber { get; set; } public string Etag { get; set; } }
