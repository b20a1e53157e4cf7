/*
 * Edits one existing filter term. The constructor builds a form prefilled from the server item:
 * expression, language, match mode, enabled flag, and one checkbox per feature scope. Save checks
 * the input, asks for confirmation, checks the preview permission, and then sends the whole form
 * with the item's id and revision.
 */
using System; using System.Linq; using System.Collections.Generic; using System.Diagnostics; using System.Text.Json.Nodes; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media.Imaging;
using ObbeRex.Backend.Administration; using ObbeRex.Backend.Common; using ObbeRex.Frontend.App; using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Administration;
public sealed partial class FilterEditorPage : ProductPage
{
 readonly JsonNode? existing;
 readonly Dictionary<string,CheckBox> scopes=new();
 readonly TextBox term;
 readonly ComboBox language,mode;
 readonly CheckBox enabled;
 // The form holds exactly what Save sends; a null item opens an empty form that Save refuses.
 public FilterEditorPage(AppServices s,JsonNode? existing):base(s,s.Preferences.Text("금칙어 수정","Edit filter term"),"")
 {
  this.existing=existing;
  term=Field(Body,T("표현","Expression"),"",ServerJson.Text(existing,"term"));
  Body.Children.Add(ProductTheme.Text(T("언어","Language")));
  language=ProductTheme.Select(new[]{KeyValuePair.Create("ko",T("한국어","Korean")),KeyValuePair.Create("en","English")},ServerJson.Text(existing,"language"));Body.Children.Add(language);
  Body.Children.Add(ProductTheme.Text(T("일치 방식","Match mode")));
  mode=ProductTheme.Select(new[]{KeyValuePair.Create("word",T("단어 일치","Whole word")),KeyValuePair.Create("contains",T("포함 일치","Contains"))},ServerJson.Text(existing,"match_mode"));Body.Children.Add(mode);
  enabled=new CheckBox{Content=T("차단 중","Enabled"),IsChecked=ServerJson.Flag(existing,"enabled")};Body.Children.Add(enabled);
  Body.Children.Add(ProductTheme.Text(T("적용할 기능","Features")));
  // The scope list is fixed at three keys; each box starts ticked when the item's scopes array
  // holds that key.
  foreach(var scope in new[]{("community",T("커뮤니티","Community")),("agent","Agent"),("project","Project")})
  {scopes[scope.Item1]=new CheckBox{Content=scope.Item2,IsChecked=ServerJson.Items(existing,"scopes").Any(item=>IsScope(item,scope))};Body.Children.Add(scopes[scope.Item1]);}
  Body.Children.Add(Action(T("저장","Save"),Save));
 }
 async Task Save()
 {
  if(existing is null)throw new InvalidOperationException(T("새 항목 생성은 아직 연결되지 않았어요.","New filter creation is not connected."));
  var selected_scopes=scopes.Where(pair=>pair.Value.IsChecked==true).Select(pair=>pair.Key).ToArray();
  // At least one scope and a non-blank expression are required before the user is asked anything.
  if(selected_scopes.Length==0 || string.IsNullOrWhiteSpace(term.Text))throw new ArgumentException(T("표현과 적용할 기능을 선택해 주세요.","Enter an expression and choose at least one feature."));
  if(!Confirm(T("이 금칙어 설정을 저장할까요?","Save these filter settings?")))return;
  // The permission check comes after confirmation, so a user without permission still sees the
  // prompt before this throws.
  if(!Services.AccessPreview.can_manage_operations)throw new UnauthorizedAccessException();
  // The id is required and the revision comes from the loaded item, not from the form, so the
  // request refers to the version that was opened.
  await Services.Administration.SaveFilterAsync(new JsonObject{["id"]=ServerJson.RequiredText(existing,"id"),["term"]=term.Text,["language"]=ProductTheme.Selected(language),["match_mode"]=ProductTheme.Selected(mode),["enabled"]=enabled.IsChecked==true,["revision"]=ServerJson.Number(existing,"revision"),["scopes"]=new JsonArray(selected_scopes.Select(scope=>JsonValue.Create(scope)).ToArray<JsonNode>())},Cancellation);
  // The page keeps its form after saving and does not reload the list itself.
  Notice(T("저장했어요. 목록에서 다시 조회해 주세요.","Saved. Refresh the list to confirm."));
 }
 /// <summary>
 /// Matches a scope by comparing the node's string value with the key; the display label plays no
 /// part.
 /// </summary>
 static bool IsScope(JsonNode item,(string,string) scope)=>item.GetValue<string>()==scope.Item1;
}
