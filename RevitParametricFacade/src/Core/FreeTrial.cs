using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core {
public static class FreeTrial {
  public const int Days = 14;
  // started once the signed ticket carries a trial end
  public static bool Started { get { return Ticket.Valid && Ticket.FreeUntil > DateTime.MinValue; } }
  public static bool Active { get { return Ticket.Valid && Ticket.FreeUntil > DateTime.UtcNow; } }
  public static int DaysLeft {
    get { try { if (!Ticket.Valid || Ticket.FreeUntil <= DateTime.MinValue) return 0;
      DateTime now = DateTime.UtcNow;
      // A local clock set before Issued counts from Issued, so it cannot add days.
      if (Ticket.Issued > now) now = Ticket.Issued;
      double raw = (Ticket.FreeUntil - now).TotalDays;
      if (raw <= 0) return 0;
      // The small subtraction stops whole days rounding up. 2.3 days shows 3, exactly 3.0 shows 3,
      // and the result stays within 1..Days.
      return Math.Max(1, Math.Min(Days, (int)Math.Ceiling(raw - 0.000001)));
    } catch { return 0; } }
  }
  /// <summary>
  /// This is always false.
  /// </summary>
  public static bool Counting { get { return false; } }
  public static string CountdownText { get {
    int days = DaysLeft;
    return days == 1 ? "1 DAY REMAINING" : days + " DAYS REMAINING";
  } }
  public static string EndsText {
    get { try {
      var local = Ticket.FreeUntil.ToLocalTime();
      return local.ToString("dddd d MMMM, HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);
    } catch { return ""; } }
  }
  // device fingerprints from Windows, sent as hashes only
  internal static List<object> HardwareIds() {
    var ids = new List<object>();
    // Each id is the SHA-256 of a prefixed, trimmed, lower-cased value, cut to its first 16 bytes
    // as 32 hex characters.
    Func<string, string> hash = (string v) => {
      using (var sha = System.Security.Cryptography.SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
          "pelvatra-hw|" + v.Trim().ToLowerInvariant())), 0, 16).Replace("-", "").ToLowerInvariant();
    };
    try {   // Windows installation identity, read from the 64-bit registry view
      using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
      using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
        string guid = (key != null ? key.GetValue("MachineGuid") as string : null) ?? "";
        // Values shorter than 16 characters are skipped. The leading letter tags which source an
        // id came from.
        if (guid.Length >= 16) ids.Add("g" + hash("guid|" + guid));
      }
    } catch { }
    try {
      string uuid = SmbiosUuid();
      if (uuid != null) ids.Add("u" + hash("uuid|" + uuid));
    } catch { }
    return ids;
  }
  // SMBIOS System UUID from the raw table Windows keeps in the registry.
  static string SmbiosUuid() {
    byte[] d;
    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
      Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
    using (var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mssmbios\Data")) {
      d = key != null ? key.GetValue("SMBiosData") as byte[] : null;
    }
    if (d == null || d.Length < 16) return null;
    int off = 8;
    while (off + 4 <= d.Length) {
      // Each SMBIOS structure starts with a type byte and the length of its formatted part.
      int type = d[off], len = d[off + 1];
      // Parsing stops on a length that is malformed or runs past the data.
      if (len < 4 || off + len > d.Length) break;
      if (type == 1 && len >= 25) {
        // bytes 0x8..0x17 within the section; all-0 / all-FF UUIDs carry no
        // device identity
        bool zero = true, ones = true;
        var sb = new StringBuilder();
        for (int i = 0; i < 16; i++) {
          byte b = d[off + 8 + i];
          if (b != 0) zero = false;
          if (b != 0xFF) ones = false;
          sb.Append(b.ToString("x2"));
        }
        if (zero || ones) return null;
        var u = sb.ToString();
        // placeholder UUIDs that carry no device identity either
        if (u == "03000200040005000006000700080009" ||
            u == "00020003000400050006000700080009") return null;
        return u;
      }
      // Type 127 ends the table.
      if (type == 127) break;
      int e = off + len;     // skip the string-set: strings, then a double NUL
      while (e + 1 < d.Length && !(d[e] == 0 && d[e + 1] == 0)) e++;
      off = e + 2;
    }
    return null;
  }

  // asks the cloud service to start the trial. Returns an error text, a note
  // prefixed with "!", or null when there is nothing to say.
  internal static string Start() {
    Dictionary<string, object> r;
    try { r = PelvatraCloud.Post("/v1/trial/start", MiniJson.Obj("license", PelvatraCloud.Token,
      "machine", PelvatraCloud.Machine, "hw", HardwareIds()), 20000); }
    catch (Exception e) { return "No connection to Pelvatra Cloud: " + e.Message; }
    // On failure, the service's own error text is returned, or a default message.
    if (!PelvatraCloud.Ok(r)) return MiniJson.Str(r, "error", "The free trial could not be started.");
    PelvatraCloud.ApplyAccount(r);
    string note = MiniJson.Str(r, "trialNote", "");
    return note.Length > 0 ? "!" + note : null;
  }

  static string When(DateTime utc) {
    return utc.ToLocalTime().ToString("dddd d MMMM, HH:mm",
      System.Globalization.CultureInfo.InvariantCulture);
  }
}
}
