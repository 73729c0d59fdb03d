/*
 * Rewrites a TOML config so its root model and model_provider keys select a generated custom
 * provider, while every other statement keeps its original text, comments and blank lines.
 * Statements splits the text into logical statements, and KeyPath and EqualsIndex parse each
 * statement's key. Rewrite walks the statements in order, tracking the current table header, and
 * drops managed keys and the custom and gallato provider tables before appending fresh ones.
 * Unhandled syntax and several policy keys abort with a SafeException, so no partial output is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Gallato {
 public static class TomlPreserver {
  private static SafeException Unsupported(){return new SafeException("原 TOML 使用了暂不支持的复杂写法。为保护技能、MCP 与权限配置，助手未改动任何内容；可改用 CC Switch 管理。");}
  /// <summary>
  /// Raw keeps every character, comments included, so kept statements reappear unchanged; Clean
  /// drops comments and is used only for parsing. A statement ends at a newline only when no
  /// bracket is open, so a = [1,\n 2] is one statement.
  /// </summary>
  private static List<Statement> Statements(string text){
   List<Statement> values=new List<Statement>();StringBuilder raw=new StringBuilder(),clean=new StringBuilder();char quote='\0';bool escaped=false,comment=false;Stack<char> stack=new Stack<char>();
   for(int i=0;i<text.Length;i++){char ch=text[i];raw.Append(ch);
    // The newline that ends a comment falls through so it can still close the statement.
    if(comment){if(ch!='\n')continue;comment=false;}
    // Inside quotes, brackets and # are plain text. A line break here means an unterminated
    // string. A double-quote backslash stops the next quote from closing it.
    if(quote!='\0'){if(ch=='\n'||ch=='\r')throw Unsupported();clean.Append(ch);if(escaped)escaped=false;else if(quote=='"'&&ch=='\\')escaped=true;else if(ch==quote)quote='\0';continue;}
    if(ch=='#'){comment=true;continue;}
    // Triple quotes open multi-line strings, which this line-based split cannot follow.
    if(ch=='"'||ch=='\''){if(i+2<text.Length&&text[i+1]==ch&&text[i+2]==ch)throw Unsupported();quote=ch;clean.Append(ch);continue;}
    // Each closer must match the latest opener, so [} or a stray ] throws.
    clean.Append(ch);if(ch=='['||ch=='{')stack.Push(ch);if(ch==']'||ch=='}'){if(stack.Count==0||stack.Pop()!=(ch==']'?'[':'{'))throw Unsupported();}
    if(ch=='\n'&&stack.Count==0){values.Add(new Statement{Raw=raw.ToString(),Clean=clean.ToString().Trim()});raw.Clear();clean.Clear();}
   }
   // Text after the last newline still forms a final statement.
   if(quote!='\0'||stack.Count!=0||escaped)throw Unsupported();if(raw.Length>0)values.Add(new Statement{Raw=raw.ToString(),Clean=clean.ToString().Trim()});return values;
  }
  private sealed class Statement{public string Raw,Clean;}
  /// <summary>
  /// Splits a dotted key, e.g. a."b.c" . d gives a, b.c, d. Only ASCII bare keys and a few
  /// backslash escapes are accepted, and empty parts or a trailing dot throw.
  /// </summary>
  private static List<string> KeyPath(string key){
   List<string> values=new List<string>();int i=0;while(true){while(i<key.Length&&char.IsWhiteSpace(key[i]))i++;if(i>=key.Length)throw Unsupported();StringBuilder part=new StringBuilder();char q=key[i];
    if(q=='"'||q=='\''){i++;bool closed=false;while(i<key.Length){char c=key[i++];if(c==q){closed=true;break;}if(q=='"'&&c=='\\'){if(i>=key.Length)throw Unsupported();char e=key[i++];if(e=='\\'||e=='"')part.Append(e);else if(e=='n')part.Append('\n');else if(e=='t')part.Append('\t');else if(e=='r')part.Append('\r');else throw Unsupported();}else part.Append(c);}if(!closed)throw Unsupported();}
    else{while(i<key.Length&&(char.IsLetterOrDigit(key[i])&&key[i]<128||key[i]=='_'||key[i]=='-'))part.Append(key[i++]);if(part.Length==0)throw Unsupported();}
    values.Add(part.ToString());while(i<key.Length&&char.IsWhiteSpace(key[i]))i++;if(i==key.Length)break;if(key[i++]!='.'||i==key.Length)throw Unsupported();
   }return values;
  }
  /// <summary>
  /// Finds the first = outside quotes, so "a=b" = 1 splits after the quoted key.
  /// </summary>
  private static int EqualsIndex(string s){char quote='\0';bool escaped=false;for(int i=0;i<s.Length;i++){char ch=s[i];if(escaped){escaped=false;continue;}if(quote!='\0'){if(quote=='"'&&ch=='\\')escaped=true;else if(ch==quote)quote='\0';continue;}if(ch=='"'||ch=='\''){quote=ch;continue;}if(ch=='=')return i;}return -1;}
  private static bool Alias(List<string> path){return path.Count>=2&&path[0]=="model_providers"&&(path[1]=="custom"||path[1]=="gallato");}
  /// <summary>
  /// Checks only for one matching quote pair and returns the text between; escapes are left as
  /// written.
  /// </summary>
  private static string Scalar(string value){value=value.Trim();if(value.Length<2||value[0]!=value[value.Length-1]||(value[0]!='"'&&value[0]!='\''))throw Unsupported();return value.Substring(1,value.Length-2);}
  public static string Rewrite(string original,string model){
   // skip stays true from a custom or gallato header until the next header, dropping that table's
   // body.
   if(!AppInfo.IsTextModel(model))throw new SafeException("模型名称不合法。");List<Statement> statements=Statements(original);StringBuilder kept=new StringBuilder();List<string> current=new List<string>();HashSet<string> seen=new HashSet<string>();bool skip=false;
   foreach(Statement st in statements){
    string s=st.Clean;
    if(s.Length==0){if(!skip)kept.Append(st.Raw);continue;}
    // A table header that redefines a managed key would clash with the generated head. Existing
    // custom and gallato provider tables are dropped here and rebuilt at the end, while their
    // comments and blank lines are skipped too.
    if(s.StartsWith("[",StringComparison.Ordinal)){bool array=s.StartsWith("[[",StringComparison.Ordinal);string close=array?"]]":"]";int open=array?2:1;if(!s.EndsWith(close,StringComparison.Ordinal))throw Unsupported();current=KeyPath(s.Substring(open,s.Length-open*2));if(current[0]=="model"||current[0]=="model_provider"||current[0]=="cli_auth_credentials_store"||current[0]=="forced_login_method"||current[0]=="profile")throw Unsupported();if(array&&(Alias(current)||(current.Count==1&&current[0]=="model_providers")))throw Unsupported();skip=Alias(current);if(!skip)kept.Append(st.Raw);continue;}
    // Inside [model_providers], custom.x = 1 gives full path model_providers.custom.x.
    int equals=EqualsIndex(s);if(equals<1)throw Unsupported();List<string> rel=KeyPath(s.Substring(0,equals));List<string> full=current.Concat(rel).ToList();string value=s.Substring(equals+1).Trim();if(value.Length==0)throw Unsupported();
    if(current.Count==0){
     // Keys are compared by parsed parts, so a and "a" clash and a repeat throws.
     if(!seen.Add(string.Join("\u001F",rel)))throw Unsupported();
     if(rel[0]=="cli_auth_credentials_store"){if(rel.Count!=1||Scalar(value)!="file")throw new SafeException("当前配置使用非文件凭据存储。助手不会覆盖 keyring/临时认证策略，请先通过 Codex 官方设置选择文件认证。");}
     if(rel[0]=="forced_login_method"){if(rel.Count!=1||Scalar(value)!="api")throw new SafeException("当前配置限制了登录方式，助手不会覆盖该策略。请先由配置管理员确认。");}
     if(rel[0]=="profile")throw new SafeException("当前启用了命名配置档（profile），它可能覆盖模型设置。为保护原配置，已停止自动修改。");
     // The generated head resets these, so the old lines are dropped; their values must still be
     // quoted strings.
     if(rel[0]=="model"||rel[0]=="model_provider"){if(rel.Count!=1)throw Unsupported();Scalar(value);continue;}
    }
    // An inline table here would define the provider a second time next to the appended tables.
    if(full.Count==1&&full[0]=="model_providers")throw Unsupported();if(full.Count==2&&full[0]=="model_providers"&&(full[1]=="custom"||full[1]=="gallato"))throw Unsupported();
    // Dotted keys reaching into an alias, like model_providers.custom.name at root, are dropped
    // with its table.
    if(!Alias(full)&&!skip)kept.Append(st.Raw);
   }
   // Any CRLF in the original makes every generated line use CRLF.
   string newline=original.Contains("\r\n")?"\r\n":"\n";string head="model_provider = \"custom\""+newline+"model = \""+model+"\""+newline;
   string provider="name = \"示例 API\""+newline+"base_url = \""+AppInfo.Endpoint+"\""+newline+"wire_api = \"responses\""+newline+"requires_openai_auth = true"+newline+"supports_websockets = false"+newline;
   // The two provider tables get identical settings, after a blank line.
   return head+kept.ToString()+(kept.Length>0&&kept[kept.Length-1]!='\n'?newline:"")+newline+"[model_providers.custom]"+newline+provider+newline+"[model_providers.gallato]"+newline+provider;
  }
 }
}
