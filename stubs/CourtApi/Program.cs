// Stand-in for the court's server: the services API that the PelroLin app calls, written from the app's own calls
// (001_PelroLin/src) and the contract in API.md. Every call is POST /services/api/<name> with a form body; every answer
// is plain text made of <tag>value</tag>, status 200.
//
// Run: dotnet CourtApi.dll [data file] --urls http://127.0.0.1:<port>   (data file default: stubs/CourtApi/data.json)
// The data file is read on each request, so an edited case shows up in the next answer. Its shape:
// {
//   "accounts": [{"username", "password", "parties": ["101", …]}],
//   "cases": [{"case_id", "phase_id", "ccn", "parties": [party ids of the case], "wacc": its 20-character access code,
//              "wacc_party": the code's party (one of parties), "archived": true|false, "changed": "yyMMddHHmmss",
//              "json": {the seven sections of the app's case JSON},
//              "all_parties": [{"role", "name"}], "all_events": [{"date": "dd.MM.yyyy HH:mm", "text"}],
//              "all_documents": [{"id" ("" when not viewable), "desc", "text", "type": "D"|"DS", "file", "base64"}]}],
//   "lang": {"B"|"H"|"S"|"Sc": [{"lbl", "prevod"}]}
// }
// Access: a login (usrnme/pass) opens the cases sharing a party with its account; an access code opens its own case.
// Stdout: ASP.NET's "Now listening on: …" once ready, then one line per report and per push change:
//   LOG p_action=… p_result=… p_params=… p_comments=…
//   ERR p_source=… p_params=… p_description=…
//   PUSH insert|update|parties|events|documents|delete token=… case=<case_id>/<phase_id> <rows>
//   PUSH token <old>-><new> <rows>
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

string dataPath = "stubs/CourtApi/data.json";
var hostArgs = args.ToList();
for (int i = 0; i < args.Length; i++)
{
	if (args[i].StartsWith("-"))
	{
		if (!args[i].Contains('='))
			i++;
		continue;
	}
	dataPath = args[i];
	hostArgs.RemoveAt(i);
	break;
}

var jsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var jsonIn = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
var received = new ConcurrentQueue<string>();   // the LOG and ERR lines, kept in memory as the court keeps them
var subscriptions = new Dictionary<(string Token, string Case, string Phase), Dictionary<string, string>>();

var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();

app.MapPost("/services/api/{name}", async (HttpContext ctx, string name) =>
{
	var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
	string F(string key) => form[key].ToString();
	var data = new Lazy<JsonNode>(Load);
	JsonNode Open(string user, string pass, string wacc, string caseId, string phaseId) => Access(data.Value, user, pass, wacc, caseId, phaseId);

	string body = name switch
	{
		"oGetLangPack" => Tag("json", "{\"UI\":" + (data.Value["lang"]?[F("lang")]?.ToJsonString(jsonOut) ?? "[]") + "}"),
		"oGetInstallID" => Tag("json", Guid.NewGuid().ToString("N")),
		"oInsertMobiLog" => Keep($"LOG p_action={F("p_action")} p_result={F("p_result")} p_params={F("p_params")} p_comments={F("p_comments")}"),
		"oInsertMobiError" => Keep($"ERR p_source={F("p_source")} p_params={F("p_params")} p_description={F("p_description")}"),
		"oGetAccountCases" => AccountCases(data.Value, F("usrnme"), F("pass")),
		"oCaseUpdateFilter" => Filter(data.Value, F("usrnme"), F("pass"), F("p_list")),
		"oGetCaseData_V2" or "oGetCaseData_V2A" => CaseData(Open(F("usrnme"), F("pass"), F("wacc"), F("p_case_id"), F("p_phase_id")), F("p_last_update")),
		"oGetAllParties_V2" => List("stranke", Open(F("usrnme"), F("pass"), F("wacc"), F("case_id"), F("phase_id")), "all_parties",
			x => [Row("ULOGA_STRANKE", "Uloga", S(x["role"])), Row("STRANKA", "Stranka", S(x["name"]))]),
		"oGetAllEvents_V2" => List("radnje", Open(F("usrnme"), F("pass"), F("wacc"), F("case_id"), F("phase_id")), "all_events",
			x => [Row("DATUM", "Datum", S(x["date"])), Row("RADNJA", "Radnja", S(x["text"]))]),
		"oGetAllDocuments_V2" => List("dokumenti", Open(F("usrnme"), F("pass"), F("wacc"), F("case_id"), F("phase_id")), "all_documents",
			x => [Row("VAZI", null, S(x["id"]) == "" ? "N" : "D"), Row("OPIS_DOC", S(x["desc"]), S(x["text"])), Row("ID_DOC", null, S(x["id"])), Row("TIP", null, S(x["type"]))]),
		"oGetDocLen" => Tag("doc_len", Doc(Open(F("p_usrn"), F("p_pass"), F("p_wacc"), F("p_cph_cas_id"), F("p_cph_id")), F("p_doc_id")) is JsonNode lenDoc
			? Convert.FromBase64String(S(lenDoc["base64"])).Length.ToString() : ""),
		"oGetDoc" => DocAnswer(Doc(Open(F("usrnme"), F("pass"), F("wacc"), F("case_id"), F("phase_id")), F("doc_id"))),
		"oValidateWacc_V3" => Tag("valid", ByCode(data.Value, F("p_wacc")) is JsonNode validCase
			&& string.Equals(S(validCase["ccn"]), F("p_ccn").Trim(), StringComparison.OrdinalIgnoreCase) ? "D" : "N"),
		"oWaccDecode" => ByCode(data.Value, F("param0")) is JsonNode codeCase
			? Tag("valid", "D") + Tag("prt_id", S(codeCase["wacc_party"])) + Tag("case_id", S(codeCase["case_id"])) + Tag("phase_id", S(codeCase["phase_id"]))
			: Tag("valid", "N"),
		"oCaseToCcn" => Tag("ccn", FindCase(data.Value, F("case_id"), F("phase_id")) is JsonNode ccnCase
			&& Parties(ccnCase).Intersect(F("prt_id").Split(',').Select(p => p.Trim().Trim('\''))).Any() ? S(ccnCase["ccn"]) : ""),
		"oPushInsertCase" or "oPushInsertCase_V2" => Push("insert", form),
		"oPushUpdateCase" or "oPushUpdateCase_V2" => Push("update", form),
		"oPushUpdateAllParties" => Push("parties", form),
		"oPushUpdateAllEvents" => Push("events", form),
		"oPushUpdateAllDocuments" => Push("documents", form),
		"oPushDeleteCase" => Push("delete", form),
		"oPushUpdateToken" => MoveToken(F("p_old_token"), F("p_new_token")),
		_ => null
	};
	return body == null ? Results.NotFound() : Results.Text(body);
});
app.Run();

string Tag(string tag, string value) => $"<{tag}>{value}</{tag}>";
string S(JsonNode node) => node?.ToString() ?? "";
string Code(string wacc) => string.Concat(wacc.Where(c => !char.IsWhiteSpace(c)));
long Stamp(string date) => long.TryParse(date, out long n) ? n : 0;
IEnumerable<string> Parties(JsonNode node) => node?["parties"]?.AsArray().Select(S) ?? [];
JsonNode Row(string p, string t, string v) => t == null ? new JsonObject { ["p"] = p, ["v"] = v } : new JsonObject { ["p"] = p, ["t"] = t, ["v"] = v };

// The data file, read again on each request; a read that meets the file half written is tried again.
JsonNode Load()
{
	for (int attempt = 1; ; attempt++)
	{
		try { return JsonNode.Parse(File.ReadAllText(dataPath), null, jsonIn); }
		catch (Exception e) when ((e is IOException || e is JsonException) && attempt < 10) { Thread.Sleep(50); }
	}
}

JsonNode FindCase(JsonNode data, string caseId, string phaseId) =>
	data["cases"].AsArray().FirstOrDefault(c => S(c["case_id"]) == caseId.Trim() && S(c["phase_id"]) == phaseId.Trim());

JsonNode ByCode(JsonNode data, string wacc) =>
	Code(wacc) == "" ? null : data["cases"].AsArray().FirstOrDefault(c => S(c["wacc"]) == Code(wacc));

JsonNode Account(JsonNode data, string user, string pass) =>
	user == "" ? null : data["accounts"].AsArray().FirstOrDefault(a => S(a["username"]) == user && S(a["password"]) == pass);

// The case case_id/phase_id when the caller may see it: by its access code when one is sent, else by the login.
JsonNode Access(JsonNode data, string user, string pass, string wacc, string caseId, string phaseId)
{
	var found = FindCase(data, caseId, phaseId);
	if (found == null)
		return null;
	if (Code(wacc) != "")
		return Code(wacc) == S(found["wacc"]) ? found : null;
	return Parties(Account(data, user, pass)).Intersect(Parties(found)).Any() ? found : null;
}

string AccountCases(JsonNode data, string user, string pass)
{
	var account = Account(data, user, pass);
	if (account == null)
		return Tag("json", "");
	return Tag("json", JsonSerializer.Serialize(new
	{
		prts = string.Join(",", Parties(account).Select(p => $"'{p}'")),
		predmeti = data["cases"].AsArray().Where(c => Parties(account).Intersect(Parties(c)).Any()).Select(c => new[] { c["ccn"], c["case_id"], c["phase_id"] })
	}, jsonOut));
}

string Filter(JsonNode data, string user, string pass, string list)
{
	try
	{
		var changed = JsonNode.Parse(list).AsArray()
			.Where(e => Access(data, user, pass, S(e["wacc"]), S(e["case"]), S(e["phase"])) is JsonNode c && Stamp(S(c["changed"])) > Stamp(S(e["lu"])))
			.Select(e => S(e["ccn"])).ToList();
		return Tag("json", JsonSerializer.Serialize(changed, jsonOut));
	}
	catch (Exception)
	{
		return Tag("json", "[\"error\"]");
	}
}

string CaseData(JsonNode found, string lastUpdate)
{
	string status = found == null ? "RE1"
		: S(found["archived"]) == "true" ? "RE4"
		: lastUpdate == "110101010101" ? "UF"
		: Stamp(S(found["changed"])) > Stamp(lastUpdate) ? "UC" : "NC";
	return Tag("status", status) + Tag("start_date", DateTime.Now.ToString("yyMMddHHmmss"))
		+ (status[0] == 'U' ? Tag("json", found["json"].ToJsonString(jsonOut)) : "");
}

string List(string section, JsonNode found, string key, Func<JsonNode, JsonNode[]> row)
{
	if (found == null)
		return Tag("json", "");
	var rows = (found[key]?.AsArray() ?? new JsonArray()).Select(x => (JsonNode)new JsonArray(row(x))).ToArray();
	return Tag("json", new JsonObject { [section] = new JsonArray(rows) }.ToJsonString(jsonOut));
}

JsonNode Doc(JsonNode found, string id) =>
	id == "" ? null : found?["all_documents"]?.AsArray().FirstOrDefault(d => S(d["id"]) == id);

string DocAnswer(JsonNode doc) => Tag("filename", S(doc?["file"])) + Tag("doc_blob", S(doc?["base64"]));

string Keep(string line)
{
	line = line.Replace("\r", " ").Replace("\n", " ");
	received.Enqueue(line);
	Console.WriteLine(line);
	return "";
}

// Subscriptions keyed by (token, case, phase): insert adds or replaces one, delete removes it, the updates change its
// stored fields; the answer is <rowcount>n</rowcount> with n the subscriptions touched (the app reads it for all but the All* updates).
string Push(string what, IFormCollection form)
{
	var key = (Token: form["p_device_token"].ToString(), Case: form["p_cph_cas_id"].ToString(), Phase: form["p_cph_id"].ToString());
	int rows;
	lock (subscriptions)
	{
		rows = subscriptions.TryGetValue(key, out var stored) ? 1 : 0;
		if (what == "insert")
			(rows, subscriptions[key]) = (1, form.ToDictionary(f => f.Key, f => f.Value.ToString()));
		else if (what == "delete")
			subscriptions.Remove(key);
		else if (stored != null)
			foreach (var f in form)
				stored[f.Key] = f.Value.ToString();
	}
	Console.WriteLine($"PUSH {what} token={key.Token} case={key.Case}/{key.Phase} {rows}");
	return Tag("rowcount", rows.ToString());
}

string MoveToken(string oldToken, string newToken)
{
	lock (subscriptions)
	{
		var moved = subscriptions.Where(s => s.Key.Token == oldToken).ToList();
		foreach (var s in moved)
			subscriptions.Remove(s.Key);
		foreach (var s in moved)
			subscriptions[(newToken, s.Key.Case, s.Key.Phase)] = s.Value;
		Console.WriteLine($"PUSH token {oldToken}->{newToken} {moved.Count}");
		return Tag("rowcount", moved.Count.ToString());
	}
}
