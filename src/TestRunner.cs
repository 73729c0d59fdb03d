/*
 * Runs a self-contained suite of checks and returns a process exit code. The checks cover the TOML
 * rewriter, key and model-list validation, link parsing, the external import route, and backup
 * with restore. Each case is a lambda handed to Test, which updates the shared static counters and
 * the results list. Reject wraps calls that must fail with SafeException. Run first creates a
 * unique working directory, then runs the cases in a fixed order, and finally writes and prints
 * the collected results. The counters and list are static and nothing here resets them, so a
 * second Run in the same process adds to the earlier totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Gallato {
    public static class TestRunner {
        /// <summary>
        /// The one key string passed to every rewrite, link, import and setup case, so each test
        /// can check that it comes back intact or never appears in files.
        /// </summary>
        private const string Fake = "sk-test-only-not-real-do-not-use";
        /// <summary>
        /// One line per case in run order, with the summary appended last. This list becomes both
        /// the report file and the console output.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        private static int passed, failed;
        /// <summary>
        /// Throws a plain Exception rather than SafeException. Inside Reject, a failed assertion
        /// therefore escapes instead of counting as the expected rejection.
        /// </summary>
        private static void Assert(bool condition){ if(!condition) throw new Exception("assertion"); }
        /// <summary>
        /// The bare catch turns any exception, including a failed Assert, into a FAIL line. The
        /// exception message is discarded, so the report holds only the case name. passed rises
        /// only when the action returns normally.
        /// </summary>
        private static void Test(string name, Action action){ try { action(); passed++; results.Add("PASS "+name); } catch { failed++; results.Add("FAIL "+name); } }
        /// <summary>
        /// Only SafeException counts as a rejection. Any other exception type, such as
        /// InvalidOperationException, propagates to Test and the case fails, so rejection cases
        /// demand that exact type.
        /// </summary>
        private static void Reject(Action action){ bool rejected=false; try { action(); } catch(SafeException){ rejected=true; } Assert(rejected); }
        /// <summary>
        /// Fixes the model argument, so most rewrite cases vary only the source text.
        /// </summary>
        private static string Rewrite(string source){ return TomlPreserver.Rewrite(source,"gpt-6-astra"); }

        public static int Run() {
            // Takes the root from the environment variable when it is non-blank, otherwise the
            // temp path. It then adds a fresh subdirectory whose Guid "N" form is 32 hex digits
            // with no hyphens, so repeated runs never share files.
            string root=Environment.GetEnvironmentVariable("GALLATO_TEST_ROOT"); if(string.IsNullOrWhiteSpace(root)) root=Path.GetTempPath(); root=Path.Combine(root,"FenteTec-isolated-tests-"+Guid.NewGuid().ToString("N"));
            // Prepared before any case creates files beneath root.
            ConfigurationService.PrivateDirectory(root);
            // Deliberately awkward input: CRLF endings, a comment inside an array, brackets inside
            // a string, a quoted table key with backslashes, and an array-of-tables header. Case
            // 24 requires this whole text to survive as an exact substring, and the setup case
            // reuses it after a model line.
            string unrelated="approval_policy = \"on-request\"\r\nsandbox_mode = \"workspace-write\"\r\nmodel_reasoning_effort = \"high\"\r\n[features]\r\nmulti_agent = true\r\n[mcp_servers.local]\r\ncommand = \"local-tool\"\r\nargs = [\r\n \"--read\", # comment\r\n \"[safe]\"\r\n]\r\n[projects.'C:\\work']\r\ntrust_level = \"trusted\"\r\n[[skills.config]]\r\npath = 'C:\\skills\\test'\r\nenabled = true\r\n";
            // Empty input must still yield the provider selection and both provider tables.
            Test("empty configuration gets dual aliases", () => { string result=Rewrite(""); Assert(result.Contains("model_provider = \"custom\"")&&result.Contains("[model_providers.custom]")&&result.Contains("[model_providers.gallato]")); });
            Test("permissions MCP skills projects raw text retained", () => Assert(Rewrite(unrelated).Contains(unrelated)));
            // The custom table and its http_headers subtable must disappear with their values,
            // while the other provider table stays. The check is by substring only.
            Test("old provider credentials removed only in targeted sections", () => { string result=Rewrite("model_provider=\"gallato\"\nmodel=\"old\"\n[model_providers.custom]\nbase_url=\"https://old.invalid\"\n[model_providers.custom.http_headers]\nprivate_header=\"private-value\"\n[model_providers.other]\nbase_url=\"https://keep.invalid\"\n"); Assert(!result.Contains("private-value")&&!result.Contains("old.invalid")&&result.Contains("keep.invalid")); });
            // Quoted key segments must resolve to the same table as the bare form, because its
            // 'previous' value must be removed.
            Test("quoted alias table recognized", () => { Assert(!Rewrite("[\"model_providers\".'custom']\nname='previous'\n").Contains("previous")); });
            // The hash and equals signs inside the quoted value must not be read as a comment or
            // an assignment.
            Test("hash and equals inside strings preserved", () => Assert(Rewrite("x = \"a#b=c\" # comment\n").Contains("x = \"a#b=c\" # comment")));
            // Multiline strings, inline provider tables, unbalanced brackets, repeated keys, a
            // table named like a scalar key and certain login or profile settings must all end in
            // SafeException rather than a partial rewrite.
            Test("multiline strings conservatively rejected", () => Reject(() => Rewrite("note = \"\"\"multi\nline\"\"\"\n")));
            Test("inline provider table conservatively rejected", () => Reject(() => Rewrite("model_providers = { custom = { name = 'x' } }\n")));
            Test("unbalanced syntax rejected", () => Reject(() => Rewrite("args = [\"x\"\n")));
            Test("duplicate model key rejected", () => Reject(() => Rewrite("model='a'\nmodel='b'\n")));
            Test("provider scalar-table collision rejected", () => Reject(() => Rewrite("[model_provider]\nx=1\n")));
            Test("keyring policy retained through refusal", () => Reject(() => Rewrite("cli_auth_credentials_store='keyring'\n")));
            Test("named profile conservatively refused", () => Reject(() => Rewrite("profile='work'\n")));
            Test("chatgpt-only policy refused", () => Reject(() => Rewrite("forced_login_method='chatgpt'\n")));
            // A key made of a prefix and asterisks must be refused.
            Test("malformed masked key rejected", () => Reject(() => AppInfo.ValidateKey("sk-************")));
            // Four entries go in. The image and speech ids are dropped, and the repeated id
            // collapses, leaving exactly one value.
            Test("models list filtered and deduplicated", () => { var values=ApiClient.ParseModels("{\"data\":[{\"id\":\"gpt-6-astra\"},{\"id\":\"gpt-image-1\"},{\"id\":\"gpt-6-astra\"},{\"id\":\"tts-1\"}]}"); Assert(values.Count==1 && values[0]=="gpt-6-astra"); });
            // The model value carries a quote and a newline that would otherwise open a new
            // top-level line, so the rewriter must refuse it.
            Test("model injection rejected", () => Reject(() => TomlPreserver.Rewrite("", "x\"\nsandbox_mode=\"danger-full-access")));
            // The key is percent-escaped in the query, and Parse must hand it back unescaped and
            // unchanged.
            Test("protocol roundtrip only prefill data", () => { var prefill=ProtocolIntegration.Parse("gallatoapi://configure?apiKey="+Uri.EscapeDataString(Fake)+"&model=gpt-6-astra"); Assert(prefill.Key==Fake && prefill.Model=="gpt-6-astra"); });
            // An endpoint parameter, a repeated apiKey, a fragment, another scheme, another
            // action, or a missing model must each end in SafeException.
            Test("protocol cannot change host", () => Reject(() => ProtocolIntegration.Parse("gallatoapi://configure?apiKey="+Fake+"&model=gpt-6-astra&endpoint=https%3A%2F%2Fevil.invalid")));
            Test("protocol duplicate key rejected", () => Reject(() => ProtocolIntegration.Parse("gallatoapi://configure?apiKey="+Fake+"&model=gpt-6-astra&apiKey="+Fake)));
            Test("protocol fragment rejected", () => Reject(() => ProtocolIntegration.Parse("gallatoapi://configure?apiKey="+Fake+"&model=gpt-6-astra#ignored")));
            Test("protocol other scheme action or missing model rejected", () => { Reject(() => ProtocolIntegration.Parse("https://configure?apiKey="+Fake+"&model=gpt-6-astra")); Reject(() => ProtocolIntegration.Parse("gallatoapi://endpoint?apiKey="+Fake+"&model=gpt-6-astra")); Reject(() => ProtocolIntegration.Parse("gallatoapi://configure?apiKey="+Fake)); });
            // The form is created inside using so it is disposed even when the assertion throws.
            Test("default UI uses native import not direct write", () => { using (var form=new MainForm()) Assert(form.UsesNativeImport); });
            // The import link must start with the fixed prefix, ask for disabled activation, and,
            // once unescaped, carry the fixed endpoint.
            Test("native import fixed endpoint and disabled activation", () => { string uri=CCSwitchIntegration.BuildImportUri(Fake,"gpt-6-astra","test-only"); Assert(uri.StartsWith("ccswitch://v1/import?")&&uri.Contains("enabled=false")&&uri.Contains("app=codex")&&!uri.Contains("enabled=true")); Assert(Uri.UnescapeDataString(uri).Contains("endpoint=https://www.model-hub.example/v1")); });
            // The arguments are key, model, an installed check, a current-provider reader and a
            // launcher. Two calls with identical input must return different names sharing the
            // same prefix.
            Test("native imports get independent random names", () => { string first=CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>"current-fixture",uri=>{}); string second=CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>"current-fixture",uri=>{}); Assert(first!=second && first.StartsWith("青禾 API")); });
            // The launcher only sets a flag, so the case proves that the refusal happens before
            // any launch.
            Test("missing CC Switch never launches or falls back to direct write", () => { bool launched=false; Reject(() => CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>false,()=>"current",uri=>launched=true)); Assert(!launched); });
            Test("no current provider blocks first-import auto activation", () => { bool launched=false; Reject(() => CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>null,uri=>launched=true)); Assert(!launched); });
            // ++reads==1 is true only on the first read, so the reader yields "first" once and
            // "changed" afterwards. The expected rejection depends on a second read seeing that
            // different value.
            Test("provider change during preflight blocks import", () => { bool launched=false; int reads=0; Reject(() => CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>++reads==1?"first":"changed",uri=>launched=true)); Assert(!launched); });
            Test("native route preserves SQLite rows live config and auth bytes", () => {
                string home=Path.Combine(root,"native-preservation"); Directory.CreateDirectory(home); string database=Path.Combine(home,"cc-switch.db"), config=Path.Combine(home,"config.toml"), auth=Path.Combine(home,"auth.json");
                // Builds a database with one current and one inactive row, plus live config and
                // auth files, all of which must come through untouched.
                NativeSqlite.CreateFixture(database,"CREATE TABLE providers(id TEXT,app_type TEXT,is_current INTEGER,settings_config TEXT);INSERT INTO providers VALUES('old-active','codex',1,'opaque-old-settings');INSERT INTO providers VALUES('old-inactive','codex',0,'opaque-other-settings')"); File.WriteAllText(config,"model_provider='old-custom'\n[skills]\nkept=true\n"); File.WriteAllText(auth,"{\"note\":\"fake original auth\"}");
                // Byte hashes are taken before the import so that any write to the three files
                // shows up as a mismatch.
                string databaseBefore=AppInfo.Hash(File.ReadAllBytes(database)), configBefore=AppInfo.Hash(File.ReadAllBytes(config)), authBefore=AppInfo.Hash(File.ReadAllBytes(auth)); int launches=0;
                // The reader is the real database lookup. The launcher counts calls and checks
                // that the link keeps activation disabled.
                CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>CCSwitchIntegration.ReadCurrentProvider(database),uri=>{ launches++; Assert(uri.Contains("enabled=false")); });
                // Exactly one launch, with all three files unchanged byte for byte.
                Assert(launches==1 && databaseBefore==AppInfo.Hash(File.ReadAllBytes(database)) && configBefore==AppInfo.Hash(File.ReadAllBytes(config)) && authBefore==AppInfo.Hash(File.ReadAllBytes(auth)));
            });
            // The second fixture call has no CREATE, so it adds two current rows to the table from
            // the first call. Zero current rows must yield null, while two must throw; any
            // exception type passes here.
            Test("readonly SQLite handles no current and ambiguous current safely", () => { string database=Path.Combine(root,"empty-current.db"); NativeSqlite.CreateFixture(database,"CREATE TABLE providers(id TEXT,app_type TEXT,is_current INTEGER);INSERT INTO providers VALUES('other','codex',0)"); Assert(CCSwitchIntegration.ReadCurrentProvider(database)==null); NativeSqlite.CreateFixture(database,"INSERT INTO providers VALUES('one','codex',1);INSERT INTO providers VALUES('two','codex',1)"); bool rejected=false; try { CCSwitchIntegration.ReadCurrentProvider(database); } catch { rejected=true; } Assert(rejected); });
            Test("native shell refusal shows failure and never claims import completed", () => {
                bool threw=false;
                // The launcher fails with InvalidOperationException, and the method must turn this
                // into a SafeException whose message contains the expected phrases.
                try { CCSwitchIntegration.AddProviderThroughNative(Fake,"gpt-6-astra",()=>true,()=>"current",uri=>{ throw new InvalidOperationException(); }); }
                catch(SafeException exception){ threw=true; Assert(exception.Message.Contains("无法打开")&&exception.Message.Contains("未写入")); }
                Assert(threw);
            });
            // The title must not use the success wording, and the message must cover confirmation,
            // cancellation without import, and enabling by hand.
            Test("pending UI explains native confirmation and cancellation accurately", () => { Assert(CCSwitchIntegration.PendingTitle.Contains("请求")&&!CCSwitchIntegration.PendingTitle.Contains("成功")); Assert(CCSwitchIntegration.PendingMessage.Contains("确认新增")&&CCSwitchIntegration.PendingMessage.Contains("取消则不会导入")&&CCSwitchIntegration.PendingMessage.Contains("手动启用")); });
            Test("empty current guidance includes actual CC Switch UI location", () => { string guidance=CCSwitchIntegration.EmptyCurrentMessage; Assert(guidance.Contains("Codex")&&guidance.Contains("供应商页")&&guidance.Contains("导入当前配置")&&guidance.Contains("default")); });
            Test("configuration write backup ACL restore exact", () => {
                // The config is written as UTF-8 without a BOM, so the hash comparison after
                // restore checks the exact original bytes. The last ApplyValidated argument is
                // null here; the rollback case passes an action that throws.
                string home=Path.Combine(root,"case-write"), backups=Path.Combine(root,"backups1"); Directory.CreateDirectory(home); byte[] configBytes=new UTF8Encoding(false).GetBytes("model = 'old'\r\n"+unrelated); File.WriteAllBytes(Path.Combine(home,"config.toml"),configBytes); File.WriteAllText(Path.Combine(home,"auth.json"),"{\"OPENAI_API_KEY\":\"sk-original-fake-only\",\"note\":\"original login\"}"); byte[] authBytes=File.ReadAllBytes(Path.Combine(home,"auth.json"));
                // On Windows, the backup directory's access list must be protected from inheritance
                // and carry exactly two explicit rules; a change to how backups are secured will
                // change this count. Mono has no ACLs, so there only the write and restore checks run.
                SetupResult result=ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",backups,null); Assert(File.ReadAllText(Path.Combine(home,"config.toml")).Contains(unrelated)); Assert(!File.ReadAllText(Path.Combine(home,"config.toml")).Contains(Fake)); if(Environment.OSVersion.Platform==PlatformID.Win32NT){ DirectorySecurity backupAcl=Directory.GetAccessControl(result.BackupDirectory); Assert(backupAcl.AreAccessRulesProtected && backupAcl.GetAccessRules(true,false,typeof(SecurityIdentifier)).Count==2); } ConfigurationService.Restore(result.BackupDirectory); Assert(AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"config.toml")))==AppInfo.Hash(configBytes)); Assert(AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json")))==AppInfo.Hash(authBytes));
            });
            // home is not created first, so this setup starts from no files. The appended comment
            // line must make Restore refuse, leaving both files as they are.
            Test("restore refuses subsequent external changes", () => { string home=Path.Combine(root,"case-concurrent"), backups=Path.Combine(root,"backups2"); SetupResult result=ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",backups,null); File.AppendAllText(Path.Combine(home,"config.toml"),"# later user change\n"); string authBefore=AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json"))); Reject(() => ConfigurationService.Restore(result.BackupDirectory)); Assert(File.ReadAllText(Path.Combine(home,"config.toml")).Contains("later user change") && authBefore==AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json"))));
            });
            Test("failed configuration rolls back written auth", () => {
                string home=Path.Combine(root,"case-rollback"), backups=Path.Combine(root,"backups3"); Directory.CreateDirectory(home); File.WriteAllText(Path.Combine(home,"config.toml"),"model='old'\n"); File.WriteAllText(Path.Combine(home,"auth.json"),"{\"OPENAI_API_KEY\":\"sk-original-fake-only\"}"); string authBefore=AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json")));
                // The final action throws after setup has begun. Auth must hash as before, and
                // config must equal its original text exactly.
                Reject(() => ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",backups,()=>{ throw new InvalidOperationException(); })); Assert(authBefore==AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json"))) && File.ReadAllText(Path.Combine(home,"config.toml"))=="model='old'\n");
            });
            Test("fresh setup restore removes only owned new files", () => {
                // keep.txt appears only after setup, so Restore must delete just the two files
                // that setup created.
                string home=Path.Combine(root,"case-new"); SetupResult result=ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",Path.Combine(root,"backups4"),null); File.WriteAllText(Path.Combine(home,"keep.txt"),"untouched"); ConfigurationService.Restore(result.BackupDirectory);
                Assert(!File.Exists(Path.Combine(home,"config.toml")) && !File.Exists(Path.Combine(home,"auth.json")) && File.ReadAllText(Path.Combine(home,"keep.txt"))=="untouched");
            });
            // auth.json keeps its other fields; a TOML that the rewriter refuses stops setup before
            // any backup or write.
            Test("setup sets only the auth key and refused TOML writes nothing", () => {
                string home=Path.Combine(root,"case-auth"), backups=Path.Combine(root,"backups5"); Directory.CreateDirectory(home); File.WriteAllText(Path.Combine(home,"auth.json"),"{\"OPENAI_API_KEY\":\"sk-original-fake-only\",\"note\":\"kept\"}");
                // The JSON is read back as a dictionary so the check can see both the replaced key
                // and the kept field.
                ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",backups,null); var auth=(Dictionary<string,object>)AppInfo.Json.DeserializeObject(File.ReadAllText(Path.Combine(home,"auth.json"))); Assert((string)auth["OPENAI_API_KEY"]==Fake && (string)auth["note"]=="kept");
                // This is the same profile line that the rewrite refusal case uses.
                File.WriteAllText(Path.Combine(home,"config.toml"),"profile='work'\n"); string authBefore=AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json"))); string refused=Path.Combine(root,"backups6");
                // The backup directory is never created, which shows the refusal came before any
                // backup step.
                Reject(() => ConfigurationService.ApplyValidated(home,Fake,"gpt-6-astra",refused,null)); Assert(!Directory.Exists(refused) && File.ReadAllText(Path.Combine(home,"config.toml"))=="profile='work'\n" && authBefore==AppInfo.Hash(File.ReadAllBytes(Path.Combine(home,"auth.json"))));
            });
            // Appended last so it closes both the report and the console output.
            results.Add("Summary: "+passed+" passed, "+failed+" failed. No network requests, no real credentials, no registry writes, no real Codex config writes.");
            // The report is written as UTF-8 without a BOM. The console line shows only the run
            // directory name and the file name.
            File.WriteAllLines(Path.Combine(root,"test-report.txt"),results,new UTF8Encoding(false)); Console.WriteLine(string.Join(Environment.NewLine,results.ToArray())); Console.WriteLine("Isolated test report under TEMP: "+Path.Combine(Path.GetFileName(root),"test-report.txt"));
            // Returns 0 only when no case failed, and 1 otherwise.
            return failed==0 ? 0 : 1;
        }
    }
}
