// Stand-in for the app's web services, which can't be had here: the JSON the app sends and reads,
// with the field names of its Json*.cs classes, and the records of the data file.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Server
{
    public class GpsConfig { public int delay = 180; public int max = 500; }
    public class ImageConfig { public int max_width = 1024; public int max_height = 1024; }
    public class Configuration { public GpsConfig gps = new GpsConfig(); public ImageConfig image = new ImageConfig(); }

    public class Address
    {
        public string nom = "";
        public string address = "";
        public string postal = "";
        public string city = "";
        public string country = "";
        public string tel = "";
    }

    public class Position
    {
        public string lat = "";
        [JsonProperty("long")] public string longitude = "";
    }

    public class SerialType { public string serial = ""; public string type = ""; }

    // Requests
    public class LoginRequest { public string login = ""; public string password = ""; public string version = ""; }

    public class ValidationRequest
    {
        public List<SerialType> retrievals = new List<SerialType>();
        public List<SerialType> relay = new List<SerialType>();
        public List<SerialType> delivery = new List<SerialType>();
        public Validation validation = new Validation();
    }

    public class Validation
    {
        public string note = "";
        public string date = "";
        public Position gps = new Position();
        public List<string> photos = new List<string>();
        public string signature = "";
    }

    public class PhotoRequest { public string type = ""; public string content = ""; public string encrypt = ""; }
    public class LinkRequest { public string expedition_id = ""; public string resource_type = ""; public string resource_content = ""; }
    public class TimedPosition { public string lat = ""; [JsonProperty("long")] public string longitude = ""; public string date = ""; }
    public class PositionsRequest { public List<TimedPosition> data = new List<TimedPosition>(); }
    public class CrashReportRequest { public string datas = ""; }

    // Replies
    public class ErrorReply { public string error = ""; }

    public class LoginReply
    {
        public string message = "";
        public string token = "";
        public string error = "";
        public Configuration configuration = new Configuration();
    }

    public class Parcel { public string serial = ""; }

    public class ParcelReply
    {
        public string serial = "";
        public string expedition_id = "";
        public double weight;
        public List<Parcel> packages = new List<Parcel>();
        public Address from = new Address();
        public Address to = new Address();
        public string error = "";
    }

    public class UrlReply { public string public_url = ""; public string error = ""; }

    public class NoteRow
    {
        public string cmr_id = "";
        public string public_url = "";
        public string date = "";
        public string nb_scanned_packages = "";
        public string nb_packages = "";
        public string nb_expeditions = "";
        public string total_weight = "";
        public string type = "";
    }

    public class NoteListReply { public List<NoteRow> data = new List<NoteRow>(); public string error = ""; }

    // The data file
    public class DataFile
    {
        public List<User> users = new List<User>();
        public List<Shipment> shipments = new List<Shipment>();
        public List<ConsignmentNote> cmrs = new List<ConsignmentNote>();
    }

    public class User
    {
        public string login = "";
        public string password = "";
        public string message = "";
        public GpsConfig gps = new GpsConfig();
        public ImageConfig image = new ImageConfig();
    }

    public class Shipment
    {
        public string expedition_id = "";
        public double weight;
        public Address from = new Address();
        public Address to = new Address();
        public List<string> packages = new List<string>();
    }

    public class ConsignmentNote
    {
        public string cmr_id = "";
        public string login = "";
        public string date = "";
        public string type = "";
        public string public_url = "";
        public int nb_scanned_packages;
        public int nb_packages;
        public int nb_expeditions;
        public double total_weight;
        public List<string> expeditions = new List<string>();
        public List<SerialType> serials = new List<SerialType>();
        public string note = "";
        public Position gps = new Position();
        public List<string> photos = new List<string>();
        public string signature = "";
    }
}
