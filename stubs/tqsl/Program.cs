// STAND-IN for ARRL's TrustedQSL command line (tqsl), used where the real tool cannot run. It
// takes the arguments the agent's TqslRunner passes (-d -u -a compliant -f update -x
// -l <station location> <file.adi>; other options are refused as a syntax error), signs and
// uploads nothing for real, and answers with tqsl's exit codes from real checks of its input:
//   0 every QSO uploaded, 9 some left out as already uploaded, 8 none new,
//   6 the ADIF file cannot be read, 10 bad arguments or an unknown station location.
// Its state folder (TQSL_STUB_STATE, else the folder holding this program) keeps
// locations.txt (one station location name a line) and uploaded.txt (one QSO key a line:
// CALL|QSO_DATE|TIME_ON(HHMM)|BAND|MODE, what it has "uploaded" so far).
using System.Text.RegularExpressions;

var stateDirectory = Environment.GetEnvironmentVariable("TQSL_STUB_STATE") is { Length: > 0 } configured
    ? configured
    : AppContext.BaseDirectory;

string? location = null, file = null;
var upload = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "-d" or "-x":
            break;
        case "-u":
            upload = true;
            break;
        case "-a" when i + 1 < args.Length && args[i + 1] == "compliant":
        case "-f" when i + 1 < args.Length && args[i + 1] is "ignore" or "report" or "update":
            i++;
            break;
        case "-l" when i + 1 < args.Length:
            location = args[++i];
            break;
        case var value when !value.StartsWith('-') && file is null:
            file = value;
            break;
        default:
            return Finish(10, $"Command syntax error: unexpected argument '{args[i]}'");
    }
}

if (!upload || location is null || file is null)
{
    return Finish(10, "Command syntax error: this stand-in needs -u, -l <station location> and one input file");
}

var locationsPath = Path.Combine(stateDirectory, "locations.txt");
var locations = File.Exists(locationsPath) ? File.ReadAllLines(locationsPath).Select(line => line.Trim()) : [];
if (!locations.Contains(location))
{
    return Finish(10, $"Station location '{location}' not found");
}

string adif;
try
{
    adif = File.ReadAllText(file);
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    return Finish(6, $"Unable to open input file {file}: {ex.Message}");
}

// Tags are <NAME:LENGTH[:TYPE]>VALUE; <EOH> ends the header (its fields are dropped) and <EOR>
// ends a record, in any letter case.
var tag = new Regex(@"<(\w+)(?::(\d+)(?::\w+)?)?>");
var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var keys = new List<string>();
var position = 0;
for (var match = tag.Match(adif); match.Success; match = tag.Match(adif, position))
{
    var name = match.Groups[1].Value;
    position = match.Index + match.Length;
    if (match.Groups[2].Success)
    {
        var length = Math.Min(int.Parse(match.Groups[2].Value), adif.Length - position);
        fields[name] = adif.Substring(position, length).Trim().ToUpperInvariant();
        position += length;
    }
    else if (name.Equals("eor", StringComparison.OrdinalIgnoreCase))
    {
        string Field(string field) => fields.TryGetValue(field, out var value) ? value : "";
        var time = Field("TIME_ON");
        keys.Add(string.Join('|', Field("CALL"), Field("QSO_DATE"), time[..Math.Min(4, time.Length)], Field("BAND"), Field("MODE")));
        fields.Clear();
    }
    else if (name.Equals("eoh", StringComparison.OrdinalIgnoreCase))
    {
        fields.Clear();
    }
}

var uploadedPath = Path.Combine(stateDirectory, "uploaded.txt");
var uploaded = new HashSet<string>(File.Exists(uploadedPath) ? File.ReadAllLines(uploadedPath) : []);
// -a compliant leaves out QSOs already uploaded, a repeat inside this file included.
var sent = keys.Where(uploaded.Add).ToList();
File.AppendAllLines(uploadedPath, sent);
Console.WriteLine($"Signing {keys.Count} QSO(s) for station location '{location}' from {file}");
Console.WriteLine($"{sent.Count} QSO(s) uploaded, {keys.Count - sent.Count} duplicate(s) left out");

return sent.Count == 0
    ? Finish(8, "No QSOs were uploaded: all were duplicates or out of date range")
    : sent.Count < keys.Count
        ? Finish(9, "Some QSOs were duplicates or out of date range")
        : Finish(0, "Success");

static int Finish(int code, string status)
{
    Console.WriteLine($"Final Status: {status} ({code})");
    return code;
}
