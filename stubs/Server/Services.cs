// Stand-in for the app's web services, which can't be had here: what each endpoint answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public sealed class Reply
    {
        public int Status = 200;
        public string Json = "";
        public string LogLine = "";
    }

    /// <summary>
    /// The endpoints. Users, shipments and consignment notes come from the data file and are
    /// written back to it; tokens, photos, links, positions and crash reports stay in memory.
    /// </summary>
    public sealed class Services
    {
        public const string TokenError = "Erreur recuperation compte token";
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private readonly object sync = new object();
        private readonly string dataFile;
        private readonly DataFile data;
        private readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        private readonly Dictionary<string, byte[]> photos = new Dictionary<string, byte[]>();
        private readonly List<LinkRequest> links = new List<LinkRequest>();
        private readonly List<TimedPosition> positions = new List<TimedPosition>();
        private readonly List<string> crashReports = new List<string>();

        public Services(string dataFile)
        {
            this.dataFile = Path.GetFullPath(dataFile);
            data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(this.dataFile)) ?? new DataFile();
        }

        public Reply Handle(string method, string scheme, string host, string path, Dictionary<string, string> query, string body)
        {
            string where = method + " " + scheme + "://" + host + path;
            string route = method + " " + host.ToLowerInvariant() + path;
            Func<User, Dictionary<string, string>, string, Reply> handler;
            bool needsToken = true;
            switch (route)
            {
                case "POST mobile.example/test001.php": handler = Login; needsToken = false; break;
                case "GET mob.tracking.example/expedition2.php": handler = LookUpParcel; break;
                case "GET mob.tracking.example/cmr.php": handler = FindNote; break;
                case "GET mob.parcels.example/cmr.php": handler = ListNotes; break;
                case "POST mob.tracking-service.example/cmr.php": handler = MakeNote; break;
                case "POST mob.tracking-service.example/post.php":
                case "POST api.shipping.example/post.php": handler = PostResource; break;
                case "POST api.parcels.example/gpsin2.php": handler = StorePositions; break;
                case "POST mob.crash-reports.example/crashs.php": handler = StoreCrashReport; break;
                default:
                    return new Reply { Status = 404, Json = "{\"error\":\"Not found\"}", LogLine = where + ": not found" };
            }
            lock (sync)
            {
                User user = null;
                string token;
                if (needsToken && (!query.TryGetValue("token", out token) || !tokens.TryGetValue(token, out user)))
                    return Finish(where, Answer(new ErrorReply { error = TokenError }, ": unknown token"));
                try
                {
                    return Finish(where, handler(user, query, body));
                }
                catch (JsonException)
                {
                    return Finish(where, Answer(new ErrorReply { error = "Requête invalide" }, ": unreadable body"));
                }
            }
        }

        private static Reply Finish(string where, Reply reply)
        {
            reply.LogLine = where + reply.LogLine;
            return reply;
        }

        private static Reply Answer(object body, string detail)
        {
            return new Reply { Json = JsonConvert.SerializeObject(body), LogLine = OneLine(detail) };
        }

        private Reply Login(User none, Dictionary<string, string> query, string body)
        {
            LoginRequest request = JsonConvert.DeserializeObject<LoginRequest>(body) ?? new LoginRequest();
            User user = data.users.Find(u => u.login == request.login && u.password == request.password);
            if (user == null)
                return Answer(new LoginReply { error = "Identifiant ou mot de passe incorrect" }, " login " + request.login + ": refused");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = user;
            LoginReply reply = new LoginReply
            {
                token = token,
                message = user.message ?? "",
                configuration = new Configuration { gps = user.gps ?? new GpsConfig(), image = user.image ?? new ImageConfig() }
            };
            return Answer(reply, " login " + user.login + ": token issued");
        }

        private Reply LookUpParcel(User user, Dictionary<string, string> query, string body)
        {
            string serial = Value(query, "serial");
            Shipment shipment = ShipmentOf(serial);
            if (shipment == null)
                return Answer(new ParcelReply { serial = serial, error = "Colis inconnu" }, " serial " + serial + ": unknown parcel");
            ParcelReply reply = new ParcelReply
            {
                serial = serial,
                expedition_id = shipment.expedition_id,
                weight = shipment.weight,
                packages = shipment.packages.Select(p => new Parcel { serial = p }).ToList(),
                from = shipment.from,
                to = shipment.to
            };
            return Answer(reply, " serial " + serial + ": " + shipment.expedition_id);
        }

        private Reply FindNote(User user, Dictionary<string, string> query, string body)
        {
            string number = Value(query, "tracking_number");
            ConsignmentNote note = data.cmrs
                .Where(n => n.expeditions.Contains(number) || n.serials.Any(s => s.serial == number))
                .OrderBy(n => n.date, StringComparer.Ordinal)
                .LastOrDefault();
            if (note == null)
                return Answer(new UrlReply { error = "Aucune lettre de voiture pour ce numéro" }, " tracking_number " + number + ": no consignment note");
            return Answer(new UrlReply { public_url = note.public_url }, " tracking_number " + number + ": " + note.cmr_id + " " + note.public_url);
        }

        private Reply ListNotes(User user, Dictionary<string, string> query, string body)
        {
            DateTime since;
            if (!DateTime.TryParseExact(Value(query, "last_date"), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out since))
                since = DateTime.Today;
            NoteListReply reply = new NoteListReply();
            foreach (ConsignmentNote note in data.cmrs)
            {
                DateTime date;
                if (note.login != user.login || !DateTime.TryParseExact(note.date, DateFormat, Invariant, DateTimeStyles.None, out date) || date < since)
                    continue;
                reply.data.Add(new NoteRow
                {
                    cmr_id = note.cmr_id,
                    public_url = note.public_url,
                    date = note.date,
                    nb_scanned_packages = note.nb_scanned_packages.ToString(Invariant),
                    nb_packages = note.nb_packages.ToString(Invariant),
                    nb_expeditions = note.nb_expeditions.ToString(Invariant),
                    total_weight = note.total_weight.ToString(Invariant),
                    type = note.type
                });
            }
            string ids = string.Join(", ", reply.data.Select(r => r.cmr_id));
            return Answer(reply, " since " + since.ToString("yyyy-MM-dd", Invariant) + ": " + reply.data.Count + " notes" + (ids.Length > 0 ? " (" + ids + ")" : ""));
        }

        private Reply MakeNote(User user, Dictionary<string, string> query, string body)
        {
            ValidationRequest request = JsonConvert.DeserializeObject<ValidationRequest>(body) ?? new ValidationRequest();
            List<SerialType> retrievals = request.retrievals ?? new List<SerialType>();
            List<SerialType> relay = request.relay ?? new List<SerialType>();
            List<SerialType> delivery = request.delivery ?? new List<SerialType>();
            string type = retrievals.Count > 0 ? "Ramasse" : relay.Count > 0 ? "Relais" : delivery.Count > 0 ? "Livraison" : "";
            if (type.Length == 0)
                return Answer(new ErrorReply { error = "File vide" }, ": empty queue refused");

            List<SerialType> serials = retrievals.Concat(relay).Concat(delivery).Where(s => s != null).ToList();
            List<Shipment> shipments = serials.Select(s => ShipmentOf(s.serial)).Where(s => s != null).Distinct().ToList();
            Validation validation = request.validation ?? new Validation();
            int number = data.cmrs.Select(n => n.cmr_id.StartsWith("CMR") && int.TryParse(n.cmr_id.Substring(3), out int k) ? k : 0)
                .DefaultIfEmpty(0).Max() + 1;
            ConsignmentNote note = new ConsignmentNote
            {
                cmr_id = "CMR" + number,
                login = user.login,
                date = DateTime.Now.ToString(DateFormat, Invariant),
                type = type,
                nb_expeditions = shipments.Count,
                nb_packages = shipments.Sum(s => s.packages.Count),
                nb_scanned_packages = serials.Count(s => (s.type == "standard" || s.type == "litige") && ShipmentOf(s.serial) != null),
                total_weight = Math.Round(shipments.Sum(s => s.weight), 3),
                expeditions = shipments.Select(s => s.expedition_id).ToList(),
                serials = serials,
                note = validation.note ?? "",
                gps = validation.gps ?? new Position(),
                photos = validation.photos ?? new List<string>(),
                signature = validation.signature ?? ""
            };
            note.public_url = "http://mob.parcels.example/cmr/" + note.cmr_id + ".pdf";
            data.cmrs.Add(note);
            Save();
            return Answer(new ErrorReply(), ": " + note.cmr_id + " " + type + ", " + note.nb_expeditions + " shipments, "
                + note.nb_scanned_packages + "/" + note.nb_packages + " parcels, note \"" + note.note + "\" gps "
                + note.gps.lat + " " + note.gps.longitude + ", " + note.photos.Count + " photos, signature " + note.signature);
        }

        private Reply PostResource(User user, Dictionary<string, string> query, string body)
        {
            JObject json = JObject.Parse(body);
            if (json["resource_type"] != null)
                return LinkResource(json.ToObject<LinkRequest>());

            PhotoRequest photo = json.ToObject<PhotoRequest>();
            byte[] image = null;
            try { image = Convert.FromBase64String(photo.content ?? ""); } catch (FormatException) { }
            if (image == null || image.Length == 0)
                return Answer(new UrlReply { error = "Photo illisible" }, ": unreadable photo");
            string id = "P" + (photos.Count + 1);
            photos[id] = image;
            string url = "http://mob.parcels.example/photos/" + id + ".jpg";
            return Answer(new UrlReply { public_url = url }, ": photo stored: " + url + " (" + image.Length + " bytes)");
        }

        private Reply LinkResource(LinkRequest link)
        {
            Shipment shipment = data.shipments.Find(s => s.expedition_id == link.expedition_id);
            if (shipment == null)
                return Answer(new UrlReply { error = "Expédition inconnue" }, ": " + link.resource_type + " on unknown shipment " + link.expedition_id);
            string content = link.resource_content ?? "";
            string done;
            switch (link.resource_type)
            {
                case "photo": done = "photo " + content; break;
                case "note": done = "note \"" + content + "\""; break;
                case "weight":
                    int kilos;
                    if (!int.TryParse(content, NumberStyles.Integer, Invariant, out kilos))
                        return Answer(new UrlReply { error = "Poids invalide" }, ": bad weight \"" + content + "\" on " + shipment.expedition_id);
                    shipment.weight = kilos;
                    Save();
                    done = "weight " + kilos;
                    break;
                default:
                    return Answer(new UrlReply { error = "Type de ressource inconnu" }, ": unknown resource type \"" + link.resource_type + "\"");
            }
            links.Add(link);
            return Answer(new UrlReply(), ": " + done + " on " + shipment.expedition_id);
        }

        private Reply StorePositions(User user, Dictionary<string, string> query, string body)
        {
            PositionsRequest request = JsonConvert.DeserializeObject<PositionsRequest>(body) ?? new PositionsRequest();
            List<TimedPosition> received = (request.data ?? new List<TimedPosition>()).Where(p => p != null).ToList();
            positions.AddRange(received);
            string list = string.Join("; ", received.Select(p => p.lat + " " + p.longitude + " " + p.date));
            return Answer(new ErrorReply(), ": " + received.Count + " positions stored" + (list.Length > 0 ? " (" + list + ")" : ""));
        }

        private Reply StoreCrashReport(User user, Dictionary<string, string> query, string body)
        {
            string datas = (JsonConvert.DeserializeObject<CrashReportRequest>(body) ?? new CrashReportRequest()).datas ?? "";
            crashReports.Add(datas);
            return Answer(new ErrorReply(), ": crash report stored: " + (datas.Length > 200 ? datas.Substring(0, 200) : datas));
        }

        private Shipment ShipmentOf(string serial)
        {
            return data.shipments.Find(s => s.packages.Contains(serial));
        }

        private static string Value(Dictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : "";
        }

        private static string OneLine(string text)
        {
            return text.Replace("\r", " ").Replace("\n", " ");
        }

        private void Save()
        {
            string temporary = dataFile + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(data, Formatting.Indented));
            File.Move(temporary, dataFile, true);
        }
    }
}
