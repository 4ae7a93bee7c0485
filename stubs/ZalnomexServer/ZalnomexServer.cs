// Stand-in for the Zalnomex web service: the REST routes that ZalnomexClient calls and an OpenID Connect
// provider, all in memory, on this machine only. Not the product.
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Zalnomex.Stub
{
    public class Account
    {
        public Guid UserId = Guid.NewGuid();
        public string Email, FirstName, LastName, Phone, Locale;
        public DateTime CreationDate = DateTime.UtcNow;
        public bool Internal, Admin, Enabled = true, Activated = true, RoomCreator, RoomTemplateCreator, OutlookAccess, OutlookSettingsAccess;
    }

    public class Group
    {
        public Guid Id = Guid.NewGuid();
        public string Name, Description;
        public Guid RoomId;
        public List<Guid> Members = new List<Guid>();
    }

    public class RoomIdentity
    {
        public Guid ShareId = Guid.NewGuid();
        public bool RoomAdmin, RoomOwner;
        public List<string> RoomRoles = new List<string>();
    }

    public class Room
    {
        public Guid Id = Guid.NewGuid();
        public string Name, Status = "Active";
        public Guid? ParentId;
        public bool Template;
        public byte[] Logo;
        public Guid CreatorId, EditorId;
        public Dictionary<Guid, RoomIdentity> Identities = new Dictionary<Guid, RoomIdentity>();
        public Dictionary<Guid, string> Modules = new Dictionary<Guid, string>();
    }

    public class ServerOptions
    {
        public int Port, HttpsPort;
        public string Token, CompanyName = "Company", ServiceAccountEmail = "service@localhost", ClientId, ClientSecret;
        public string CertificateFile = "/etc/zalnomex-stub/localhost.crt", KeyFile = "/etc/zalnomex-stub/localhost.pvk";
        public List<string> Templates = new List<string>();
        public Dictionary<string, string> Languages = new Dictionary<string, string>();
    }

    public class ZalnomexServer : IDisposable
    {
        private class Reply
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public object Body;
            public byte[] Bytes;
            public string ContentType = "application/json";
        }

        private class ApiException : Exception
        {
            public readonly HttpStatusCode Status;
            public readonly string Type, Name;
            public ApiException(HttpStatusCode status, string type, string name, string message) : base(message) { Status = status; Type = type; Name = name; }
        }

        private delegate Reply Handler(Match route, JObject body, byte[] raw, Guid caller);

        public readonly ServerOptions Options;
        public readonly Guid CompanyId = Guid.NewGuid();
        public readonly Dictionary<Guid, Account> Accounts = new Dictionary<Guid, Account>();
        public readonly Dictionary<Guid, Group> Groups = new Dictionary<Guid, Group>();
        public readonly Dictionary<Guid, Room> Rooms = new Dictionary<Guid, Room>();
        public readonly Dictionary<Guid, string> AsyncTasks = new Dictionary<Guid, string>();
        public readonly Guid ServiceAccountId;
        public readonly object Lock = new object();

        private readonly HttpListener listener = new HttpListener();
        private readonly RSACryptoServiceProvider signingKey = new RSACryptoServiceProvider(2048);
        private readonly HashSet<string> issuedTokens = new HashSet<string>();
        private readonly List<(string Method, Regex Route, Handler Handle)> routes = new List<(string, Regex, Handler)>();
        private Thread thread;

        public string BaseUrl => $"http://127.0.0.1:{Options.Port}/";
        public string IssuerUrl => $"https://localhost:{Options.HttpsPort}";

        public ZalnomexServer(ServerOptions options)
        {
            Options = options;
            var service = new Account { Email = options.ServiceAccountEmail, FirstName = "Service", LastName = "Account", Internal = true, Admin = true, RoomCreator = true, RoomTemplateCreator = true };
            Accounts.Add(service.UserId, service);
            ServiceAccountId = service.UserId;
            foreach (var name in options.Templates)
                AddRoom(name, null, null, true);
            Register();
        }

        /// <summary>Starts listening on the options' ports; a port of 0 takes a free one.</summary>
        public ZalnomexServer Start()
        {
            if (Options.Port == 0) Options.Port = FreePort();
            if (Options.HttpsPort == 0) Options.HttpsPort = FreePort();
            InstallCertificate();
            listener.Prefixes.Add(BaseUrl);
            listener.Prefixes.Add(IssuerUrl + "/");
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
            return this;
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Mono's HttpListener takes the certificate of an https port from its per-user folder, as PORT.cer and PORT.pvk.
        /// </summary>
        private void InstallCertificate()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            var pem = File.ReadAllText(Options.CertificateFile);
            var base64 = Regex.Replace(pem, "-----[^-]+-----|\\s", "");
            File.WriteAllBytes(Path.Combine(folder, $"{Options.HttpsPort}.cer"), Convert.FromBase64String(base64));
            File.Copy(Options.KeyFile, Path.Combine(folder, $"{Options.HttpsPort}.pvk"), true);
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            Reply reply;
            try
            {
                byte[] raw;
                using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); raw = ms.ToArray(); }
                var path = request.Url.AbsolutePath;
                lock (Lock)
                {
                    reply = request.Url.Scheme == "https" ? ServeOpenId(request, path, raw) : ServeApi(request, path, raw);
                }
            }
            catch (ApiException ex)
            {
                reply = new Reply { Status = ex.Status, Body = new { Error = new { ex.Type, ex.Name, ex.Message } } };
            }
            catch (Exception ex)
            {
                reply = new Reply { Status = HttpStatusCode.BadRequest, Body = new { Error = new { Type = "VALIDATION", Name = "ERR_BAD_REQUEST", ex.Message } } };
            }
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body));
            response.StatusCode = (int)reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        // ---------------- OpenID Connect provider ----------------

        private Reply ServeOpenId(HttpListenerRequest request, string path, byte[] raw)
        {
            var keyParameters = signingKey.ExportParameters(false);
            switch (path)
            {
                // The discovery document gives only the issuer, token endpoint, key set, grant
                // type and signing algorithm, while OpenID Connect Discovery also requires a
                // provider to list its authorization endpoint and the response types and subject
                // types it supports.
                case "/.well-known/openid-configuration":
                    return new Reply
                    {
                        Body = new JObject
                        {
                            ["issuer"] = IssuerUrl,
                            ["token_endpoint"] = IssuerUrl + "/connect/token",
                            ["jwks_uri"] = IssuerUrl + "/.well-known/keys",
                            ["grant_types_supported"] = new JArray("client_credentials"),
                            ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                        }
                    };
                case "/.well-known/keys":
                    return new Reply
                    {
                        Body = new JObject
                        {
                            ["keys"] = new JArray(new JObject
                            {
                                ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = "stub-key",
                                ["n"] = Base64UrlEncoder.Encode(keyParameters.Modulus),
                                ["e"] = Base64UrlEncoder.Encode(keyParameters.Exponent),
                            })
                        }
                    };
                case "/connect/token":
                    var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(raw));
                    // The client id and secret are read only from the form body, and an
                    // Authorization header on this request is ignored, while an OAuth 2.0 token
                    // endpoint must also accept them as HTTP Basic credentials in that header; a
                    // client that sends them only that way gets 401 invalid_client here.
                    if (form["grant_type"] != "client_credentials" || form["client_id"] != Options.ClientId || form["client_secret"] != Options.ClientSecret || Options.ClientId == null)
                        return new Reply { Status = HttpStatusCode.Unauthorized, Body = new { error = "invalid_client" } };
                    // The audience is the resource the scope names ("api://x/.default" gives "x"), else the client id.
                    var scope = form["scope"] ?? "";
                    var audience = scope.EndsWith("/.default") ? scope.Substring(0, scope.Length - "/.default".Length).Replace("api://", "") : Options.ClientId;
                    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
                    {
                        Issuer = IssuerUrl,
                        Audience = audience,
                        Subject = new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim("sub", Options.ClientId) }),
                        Expires = DateTime.UtcNow.AddHours(1),
                        SigningCredentials = new SigningCredentials(new RsaSecurityKey(signingKey) { KeyId = "stub-key" }, SecurityAlgorithms.RsaSha256),
                    });
                    issuedTokens.Add(token);
                    return new Reply { Body = new { access_token = token, token_type = "Bearer", expires_in = 3600 } };
            }
            throw new ApiException(HttpStatusCode.NotFound, "OPERATION", "ERR_ROUTE_NOT_FOUND", path);
        }

        // ---------------- REST API ----------------

        private Reply ServeApi(HttpListenerRequest request, string path, byte[] raw)
        {
            if (path.TrimEnd('/') == "/Svc/Info/Api")
                return Ok(new { Entries = new[] { new { BaseUrl = BaseUrl + "Api/Preview2/" } } });
            const string prefix = "/Api/Preview2/";
            if (!path.StartsWith(prefix))
                throw new ApiException(HttpStatusCode.NotFound, "OPERATION", "ERR_ROUTE_NOT_FOUND", path);
            var auth = request.Headers["Authorization"] ?? "";
            // The scheme word is matched in its exact case, so "bearer abc" counts as no token
            // here, while HTTP treats authentication scheme names as case-insensitive.
            var bearer = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            // A token passes by exact string match, either as the configured fixed token or as one
            // handed out by the token endpoint since start; its signature, audience and expiry are
            // not checked, so it is still accepted after the hour in its exp claim, though JWT
            // rules say a token must not be accepted once exp has passed. A refusal here also
            // carries no WWW-Authenticate header, which the bearer token scheme requires.
            if (bearer == null || (bearer != Options.Token && !issuedTokens.Contains(bearer)))
                throw new ApiException(HttpStatusCode.Unauthorized, "AUTHENTICATION", "ERR_INVALID_TOKEN", "The bearer token is missing or unknown.");
            var route = path.Substring(prefix.Length).TrimEnd('/') + request.Url.Query;
            JObject body = null;
            if (request.ContentType != null && request.ContentType.StartsWith("application/json") && raw.Length > 0)
                body = JObject.Parse(Encoding.UTF8.GetString(raw));
            foreach (var (method, regex, handle) in routes)
            {
                var match = regex.Match(route);
                if (method == request.HttpMethod && match.Success)
                    return handle(match, body, raw, ServiceAccountId);
            }
            throw new ApiException(HttpStatusCode.NotFound, "OPERATION", "ERR_ROUTE_NOT_FOUND", request.HttpMethod + " " + route);
        }

        private void On(string method, string pattern, Handler handle)
        {
            var regex = "^" + pattern.Replace("{id}", "(?<id>[0-9a-fA-F-]{36})").Replace("{id2}", "(?<id2>[0-9a-fA-F-]{36})") + "$";
            routes.Add((method, new Regex(regex), handle));
        }

        private static Reply Ok(object body) => new Reply { Body = body };
        private static Guid Id(Match m, string name = "id") => Guid.Parse(m.Groups[name].Value);
        private static ApiException NotFound(string name, object id) => new ApiException(HttpStatusCode.NotFound, "OPERATION", name, $"{id} was not found.");

        private Account AccountOf(Guid id) => Accounts.TryGetValue(id, out var a) ? a : throw NotFound("ERR_USER_NOT_FOUND", id);
        private Group GroupOf(Guid id) => Groups.TryGetValue(id, out var g) ? g : throw NotFound("ERR_GROUP_NOT_FOUND", id);
        private Room RoomOf(Guid id) => Rooms.TryGetValue(id, out var r) && !r.Template ? r : throw NotFound("ERR_ROOM_NOT_FOUND", id);

        public Room AddRoom(string name, Guid? parentId, Room template, bool isTemplate = false)
        {
            var room = new Room { Name = name, ParentId = parentId, Template = isTemplate, CreatorId = ServiceAccountId, EditorId = ServiceAccountId };
            if (template != null)
            {
                room.Status = template.Status;
                foreach (var identity in template.Identities)
                    room.Identities[identity.Key] = new RoomIdentity { RoomAdmin = identity.Value.RoomAdmin, RoomOwner = identity.Value.RoomOwner, RoomRoles = identity.Value.RoomRoles.ToList() };
            }
            room.Identities[ServiceAccountId] = new RoomIdentity { RoomOwner = true, RoomAdmin = true };
            foreach (var kind in new[] { "Dashboard", "File", "People" })
                room.Modules[Guid.NewGuid()] = kind;
            Rooms.Add(room.Id, room);
            return room;
        }

        public Account AddAccount(string email, string firstName, string lastName, bool isInternal, string locale = null)
        {
            if (Accounts.Values.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(HttpStatusCode.Conflict, "VALIDATION", "ERR_EMAIL_ALREADY_USED", $"An account with {email} exists.");
            var account = new Account { Email = email, FirstName = firstName, LastName = lastName, Internal = isInternal, Locale = locale ?? Options.Languages.Keys.FirstOrDefault() };
            Accounts.Add(account.UserId, account);
            return account;
        }

        private object IdentityInfo(Guid id, RoomIdentity identity)
        {
            if (Accounts.TryGetValue(id, out var account))
                return new { Id = id, DisplayName = $"{account.FirstName} {account.LastName}", Description = account.Email, Kind = account.Internal ? "InternalUser" : "ExternalUser", account.Enabled, Validated = account.Activated, identity.RoomRoles, identity.RoomAdmin, identity.RoomOwner };
            var group = Groups.TryGetValue(id, out var g) ? g : null;
            return new { Id = id, DisplayName = group?.Name, group?.Description, Kind = "Group", Enabled = true, Validated = true, identity.RoomRoles, identity.RoomAdmin, identity.RoomOwner };
        }

        private object GroupInfo(Group g) => new
        {
            g.Id, g.Name, g.Description, g.RoomId,
            Members = g.Members.Select(m => new { ID = m, Kind = Accounts.ContainsKey(m) ? "User" : "Group" }).ToList()
        };

        private void Register()
        {
            // Accounts
            On("GET", @"Account(\?.*)?", (m, b, r, c) =>
            {
                var search = HttpUtility.ParseQueryString(m.Groups[1].Value)["Search"];
                return Ok(new { Accounts = Accounts.Values.Where(a => search == null || (a.Email + a.FirstName + a.LastName).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList() });
            });
            On("GET", "Account/{id}", (m, b, r, c) => Ok(AccountOf(Id(m))));
            On("PUT", "Account/{id}", (m, b, r, c) =>
            {
                var a = AccountOf(Id(m));
                a.Enabled = (bool)b["enabled"]; a.Admin = (bool)b["admin"]; a.OutlookAccess = (bool)b["outlookAccess"];
                a.OutlookSettingsAccess = (bool)b["outlookSettingsAccess"]; a.RoomCreator = (bool)b["roomCreator"]; a.RoomTemplateCreator = (bool)b["roomTemplateCreator"];
                return Ok(a);
            });
            On("DELETE", "Account/{id}", (m, b, r, c) => { AccountOf(Id(m)).Enabled = false; return Ok(new { Success = true }); });
            On("POST", "Email/Search", (m, b, r, c) =>
            {
                var email = (string)b["emailAddress"];
                var account = Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound("ERR_USER_NOT_FOUND", email);
                return Ok(new { account.UserId });
            });
            On("GET", "User/Me", (m, b, r, c) => Ok(new { Id = c }));
            On("GET", "User/Me/Account/Main/Company", (m, b, r, c) => Ok(new { Id = CompanyId, Name = Options.CompanyName }));
            On("POST", "User", (m, b, r, c) =>
            {
                var account = AddAccount((string)b["email"], (string)b["firstName"], (string)b["lastName"], (string)b["type"] == "Internal", (string)b["locale"]);
                account.Phone = (string)b["phone"];
                return new Reply { Status = HttpStatusCode.Created, Body = new { Id = account.UserId, UserCreated = true, AccountCreated = true } };
            });
            On("PUT", "User/{id}", (m, b, r, c) =>
            {
                var a = AccountOf(Id(m));
                a.Email = (string)b["email"] ?? a.Email; a.FirstName = (string)b["firstName"] ?? a.FirstName;
                a.LastName = (string)b["lastName"] ?? a.LastName; a.Phone = (string)b["phone"] ?? a.Phone;
                return Ok(a);
            });
            On("PUT", "User/{id}/Language", (m, b, r, c) =>
            {
                var locale = (string)b["locale"];
                if (!Options.Languages.ContainsKey(locale))
                    throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "ERR_LANGUAGE_NOT_FOUND", $"{locale} is not a language.");
                AccountOf(Id(m)).Locale = locale;
                return Ok(new { Success = true });
            });
            On("GET", "Version/Languages", (m, b, r, c) => Ok(Options.Languages.Select(l => new { Code = l.Key, Name = l.Value }).ToList()));
            On("GET", "AsyncTask/{id}/Status", (m, b, r, c) => Ok(new { status = AsyncTasks.TryGetValue(Id(m), out var s) ? s : throw NotFound("ERR_TASK_NOT_FOUND", Id(m)) }));

            // Groups
            On("GET", @"Group\?Membership=User", (m, b, r, c) => Ok(new { Entries = Groups.Values.Select(GroupInfo).ToList() }));
            On("GET", "Group/{id}", (m, b, r, c) => Ok(GroupInfo(GroupOf(Id(m)))));
            On("POST", "Group", (m, b, r, c) =>
            {
                var group = new Group { Name = (string)b["name"], Description = (string)b["description"] };
                if (b["roomId"] != null)
                {
                    group.RoomId = RoomOf((Guid)b["roomId"]).Id;
                    Rooms[group.RoomId].Identities[group.Id] = new RoomIdentity();
                }
                Groups.Add(group.Id, group);
                return new Reply { Status = HttpStatusCode.Created, Body = new { group.Id } };
            });
            On("DELETE", "Group/{id}", (m, b, r, c) =>
            {
                var group = GroupOf(Id(m));
                Groups.Remove(group.Id);
                foreach (var room in Rooms.Values) room.Identities.Remove(group.Id);
                return Ok(new { Success = true });
            });
            On("POST", "Group/{id}/Member", (m, b, r, c) =>
            {
                var group = GroupOf(Id(m));
                var member = (Guid)b["identityId"];
                if (!Accounts.ContainsKey(member) && !Groups.ContainsKey(member)) throw NotFound("ERR_IDENTITY_NOT_FOUND", member);
                if (!group.Members.Contains(member)) group.Members.Add(member);
                return Ok(new { Success = true });
            });
            On("DELETE", "Group/{id}/Member", (m, b, r, c) =>
            {
                if (!GroupOf(Id(m)).Members.Remove((Guid)b["identityId"])) throw NotFound("ERR_GROUP_MEMBER_NOT_FOUND", b["identityId"]);
                return Ok(new { Success = true });
            });

            // Rooms
            On("GET", "Company/{id}/Rooms", (m, b, r, c) => Ok(new
            {
                Rooms = Rooms.Values.Where(x => !x.Template).Select(x => new
                {
                    x.Id, Status = x.Status, ParentId = x.ParentId?.ToString(),
                    Descriptions = new { Current = new { x.Name, Lcid = "1033" }, Translations = new object[0] },
                    Identities = x.Identities.Select(i => IdentityInfo(i.Key, i.Value)).ToList()
                }).ToList()
            }));
            On("GET", "Resource/{id}", (m, b, r, c) =>
            {
                var room = RoomOf(Id(m));
                return Ok(new { room.Id, room.Name, HostId = room.Identities.FirstOrDefault(i => i.Value.RoomOwner).Key, room.CreatorId, room.EditorId, Room = true });
            });
            On("POST", "Search/Room", (m, b, r, c) =>
            {
                var name = ((string)b["name"] ?? "").Trim();
                return Ok(new { entries = Rooms.Values.Where(x => !x.Template && x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Select(x => new { Id = x.Id.ToString(), ParentId = x.ParentId?.ToString() }).ToList() });
            });
            On("POST", "Room", (m, b, r, c) =>
            {
                Guid? parent = b["parentId"]?.Type == JTokenType.Null ? null : (Guid?)b["parentId"];
                Guid? templateId = b["templateId"]?.Type == JTokenType.Null ? null : (Guid?)b["templateId"];
                if (parent.HasValue) RoomOf(parent.Value);
                Room template = null;
                if (templateId.HasValue && (!Rooms.TryGetValue(templateId.Value, out template) || !template.Template))
                    throw NotFound("ERR_TEMPLATE_NOT_FOUND", templateId);
                var room = AddRoom((string)b["name"], parent, template);
                Guid? task = null;
                if (template != null)
                {
                    task = Guid.NewGuid();
                    AsyncTasks[task.Value] = "Completed";
                }
                return new Reply { Status = HttpStatusCode.Created, Body = new { room.Id, AsyncTaskId = task } };
            });
            On("DELETE", "Room/{id}", (m, b, r, c) =>
            {
                var room = RoomOf(Id(m));
                Rooms.Remove(room.Id);
                return Ok(new { Success = true });
            });
            On("GET", "Room/{id}/Administrator", (m, b, r, c) => Ok(new { Entries = RoomOf(Id(m)).Identities.Where(i => i.Value.RoomAdmin).Select(i => new { Id = i.Key }).ToList() }));
            On("POST", "Room/{id}/Administrator", (m, b, r, c) =>
            {
                var room = RoomOf(Id(m));
                var identity = (Guid)b["identityId"];
                if (!Accounts.ContainsKey(identity) && !Groups.ContainsKey(identity)) throw NotFound("ERR_IDENTITY_NOT_FOUND", identity);
                if (!room.Identities.TryGetValue(identity, out var entry)) room.Identities[identity] = entry = new RoomIdentity();
                entry.RoomAdmin = true;
                return Ok(new { Success = true });
            });
            On("DELETE", "Room/{id}/Administrator", (m, b, r, c) =>
            {
                if (!RoomOf(Id(m)).Identities.TryGetValue((Guid)b["identityId"], out var entry) || !entry.RoomAdmin) throw NotFound("ERR_ADMINISTRATOR_NOT_FOUND", b["identityId"]);
                entry.RoomAdmin = false;
                return Ok(new { Success = true });
            });
            On("GET", "Room/{id}/Identities", (m, b, r, c) => Ok(new { Entries = RoomOf(Id(m)).Identities.Select(i => IdentityInfo(i.Key, i.Value)).ToList() }));
            On("PUT", "Room/{id}/Roles", (m, b, r, c) =>
            {
                var room = RoomOf(Id(m));
                var results = new List<object>();
                foreach (var item in (JArray)b["identities"])
                {
                    var id = (Guid)item["id"];
                    var roles = item["roomRoles"]?.ToObject<List<string>>() ?? new List<string>();
                    var ok = room.Identities.TryGetValue(id, out var entry) && !roles.Contains("Owner");
                    if (ok) entry.RoomRoles = roles;
                    results.Add(new { id, result = ok ? "Success" : "Failed" });
                }
                return Ok(new { identities = results });
            });
            On("GET", "Room/{id}/Logo", (m, b, r, c) =>
            {
                var logo = RoomOf(Id(m)).Logo ?? throw NotFound("ERR_LOGO_NOT_FOUND", Id(m));
                return new Reply { Bytes = logo, ContentType = "application/octet-stream" };
            });
            On("PUT", "Room/{id}/Logo", (m, b, r, c) => { RoomOf(Id(m)).Logo = r; return Ok(new { Success = true }); });
            On("DELETE", "Room/{id}/Logo", (m, b, r, c) => { RoomOf(Id(m)).Logo = null; return Ok(new { Success = true }); });
            On("GET", "Room/{id}/Module", (m, b, r, c) => Ok(new { Entries = RoomOf(Id(m)).Modules.Select(x => new { Id = x.Key.ToString(), Name = x.Value, Type = x.Value }).ToList() }));
            On("PUT", "Room/{id}/Module/All/Access", (m, b, r, c) =>
            {
                if (!RoomOf(Id(m)).Identities.ContainsKey((Guid)b["identityId"])) throw NotFound("ERR_IDENTITY_NOT_FOUND", b["identityId"]);
                return Ok(new { Success = true });
            });
            On("GET", "Room/{id}/Status", (m, b, r, c) => Ok(new { status = RoomOf(Id(m)).Status }));
            On("PUT", "Room/{id}/Status", (m, b, r, c) =>
            {
                var status = (string)b["status"];
                if (!new[] { "Active", "Inactive", "Design" }.Contains(status))
                    throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "ERR_INVALID_STATUS", $"{status} is not a room status.");
                RoomOf(Id(m)).Status = status;
                return Ok(new { Success = true });
            });
            On("PUT", "Room/{id}/Names", (m, b, r, c) => { RoomOf(Id(m)).Name = (string)b["defaultName"]; return Ok(new { Success = true }); });
            On("GET", "RoomModule/{id}/Widget", (m, b, r, c) =>
            {
                var room = Rooms.Values.FirstOrDefault(x => x.Modules.ContainsKey(Id(m))) ?? throw NotFound("ERR_MODULE_NOT_FOUND", Id(m));
                var kind = room.Modules[Id(m)];
                return Ok(new { Entries = kind == "Dashboard" ? new[] { new { Id = Id(m), LocalId = "1", Name = "People", Type = "People" } } : new object[0] });
            });
            On("POST", "Widget/{id}/Access", (m, b, r, c) => Ok(new { Success = Rooms.Values.Any(x => x.Modules.ContainsKey(Id(m))) }));

            // Shares
            On("POST", "Share", (m, b, r, c) =>
            {
                var room = RoomOf((Guid)b["resourceId"]);
                var identity = (Guid)b["identityId"];
                if (!Accounts.ContainsKey(identity) && !Groups.ContainsKey(identity)) throw NotFound("ERR_IDENTITY_NOT_FOUND", identity);
                if (room.Identities.ContainsKey(identity))
                    throw new ApiException(HttpStatusCode.Conflict, "OPERATION", "ERR_SHARE_ALREADY_EXISTS", $"{identity} is in the room already.");
                var entry = room.Identities[identity] = new RoomIdentity();
                return new Reply { Status = HttpStatusCode.Created, Body = new { Id = entry.ShareId, Tag = "Share" } };
            });
            On("GET", "Share/{id}/{id2}", (m, b, r, c) =>
            {
                if (!RoomOf(Id(m)).Identities.TryGetValue(Id(m, "id2"), out var entry)) throw NotFound("ERR_SHARE_NOT_FOUND", Id(m, "id2"));
                return Ok(new { Shares = new[] { new { ShareID = entry.ShareId.ToString(), IdentityID = Id(m, "id2").ToString(), ResourceID = Id(m).ToString() } } });
            });
            On("DELETE", "Share/{id}", (m, b, r, c) =>
            {
                var room = Rooms.Values.FirstOrDefault(x => x.Identities.Values.Any(i => i.ShareId == Id(m))) ?? throw NotFound("ERR_SHARE_NOT_FOUND", Id(m));
                room.Identities.Remove(room.Identities.First(i => i.Value.ShareId == Id(m)).Key);
                return Ok(new { Success = true });
            });
        }
    }
}
