/*
 * Builds the plans page: the current membership, three plan cards, a checkout notice and a row of
 * support buttons. Two async refreshers share the page state: one loads the server price catalog
 * and enables purchase buttons, the other reads the membership entitlement or the preview plan. On
 * first load they run in an order that depends on preview mode. Each async step checks the session
 * generation captured at construction before it uses its results. Purchase clicks open a Toss
 * checkout URL in the browser only after preview, sign-in and price checks pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Account;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Billing;public sealed class MembershipPage:ProductPage{
public MembershipPage(AppServices services):base(services,"요금제","Plans",FrontendExperienceArea.Billing){
 // Captured once here; every server call below passes it to VerifyGeneration after its await, so
 // results are checked against the session that existed when the page was built.
 long expected_generation=Services.Session.Generation;
 // All dictionaries are keyed by "basic" and "annual". Prices start unconfirmed, which blocks
 // checkout until the catalog loads. Each plan gets one request id for the page's lifetime, so
 // repeated checkouts for the same plan reuse it. The header and benefit row lists stay
 // index-aligned with plan_cards.
 var price_labels=new Dictionary<string,TextBlock>{{"basic",new TextBlock{Style=TryFindResource("ProductPriceHeader") as Style}},{"annual",new TextBlock{Style=TryFindResource("ProductPriceHeader") as Style}}};var purchase_buttons=new Dictionary<string,Button>{{"basic",Button("월간 이용권 구매하기","Buy monthly plan")},{"annual",Button("연간 이용권 구매하기","Buy annual plan")}};var catalog_prices_confirmed=new Dictionary<string,bool>{{"basic",false},{"annual",false}};var checkout_request_ids=new Dictionary<string,Guid>{{"basic",Guid.NewGuid()},{"annual",Guid.NewGuid()}};var plan_cards_grid=new Grid{UseLayoutRounding=true};var plan_cards=new List<Border>();var card_headers=new List<RowDefinition>();var card_benefits=new List<RowDefinition>();
 TextBlock membership_status=Label("현재 요금제 확인 중","Checking current plan",true);var membership_detail=new TextBlock{Style=TryFindResource("ProductCardLead") as Style};
 var support_row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,0)};
 // WPF can raise Loaded again when the page re-enters the visual tree, so this flag limits the
 // initial load to one run.
 bool first_load_started=false;
 // In preview mode the plan comes from the preview state and the method returns without any server
 // call.
 Func<Task>membership_refresh=async()=>{if(Services.Membership.is_preview_membership){membership_status.Text=T("미리보기 요금제: ","Preview plan: ")+Services.Membership.effective_plan switch{"basic"=>T("월간 이용권","Monthly plan"),"annual"=>T("연간 이용권","Annual plan"),"plus"=>T("기존 Plus 이용권","Existing Plus access"),_=>T("무료","Free")};membership_detail.Text=T("가상 권한 표시 · 실제 이용권과 남은 기간은 변경되지 않아요.","Virtual access display · actual access and remaining time are unchanged.");return;}
  if(!Services.AccessPreview.effective_signed_in){membership_status.Text=T("무료 기능 이용 가능","Free features available");membership_detail.Text=T("로그인하면 기존 구매와 남은 기간을 확인할 수 있어요.","Sign in to check existing purchases and remaining access.");return;}
  await Services.Membership.RefreshAsync(Cancellation);Services.Session.VerifyGeneration(expected_generation);
  string plan=Services.Membership.Entitlement.Text("plan");
  string plan_name=plan switch{"basic"=>T("월간 이용권","Monthly plan"),"annual"=>T("연간 이용권","Annual plan"),"plus"=>T("기존 Plus 이용권","Existing Plus access"),_=>T("무료","Free")};
  membership_status.Text=T("현재 요금제: ","Current plan: ")+plan_name;
  // An unparseable or absent expires_at falls back to the server-checked message. Otherwise the
  // local time uses a month-name pattern with en-US when the language is "en", and a dotted
  // numeric pattern with ko-KR otherwise.
  membership_detail.Text=DateTimeOffset.TryParse(Services.Membership.Entitlement.Text("expires_at"),out var expires)?T("이용권 만료: ","Access expires: ")+expires.ToLocalTime().ToString(Services.Preferences.Language=="en"?"MMM d, yyyy HH:mm":"yyyy.MM.dd HH:mm",Services.Preferences.Language=="en"?CultureInfo.GetCultureInfo("en-US"):CultureInfo.GetCultureInfo("ko-KR")):T("서버에서 이용권을 확인했어요. 자동 갱신은 없어요.","Your access was checked with the server. There is no automatic renewal.");};
 // Each plan matches a catalog entry by "id", falling back to "plan", and reads amount_krw or else
 // price_krw. The price is valid only if it parses invariantly, is positive and whole, and has no
 // currency or "KRW": "9900" shows ₩9,900, while "9900.5" or "0" shows Price unavailable. A
 // missing entry fails the parse, so entry.Text is never reached on null. Signed-out users keep
 // the button enabled so a click can lead to login.
 Func<Task>catalog_refresh=async()=>{var catalog=await Services.Membership.ReadCatalogAsync(Cancellation);Services.Session.VerifyGeneration(expected_generation);foreach(string plan_code in new[]{"basic","annual"}){var entry=catalog.Items("plans").FirstOrDefault(entry=>entry.Text("id",entry.Text("plan"))==plan_code);var amount_value=entry?["amount_krw"]??entry?["price_krw"];bool valid=decimal.TryParse(amount_value?.ToString(),NumberStyles.Number,CultureInfo.InvariantCulture,out var amount)&&amount>decimal.Zero&&amount==decimal.Truncate(amount)&&(entry.Text("currency").Length==0||entry.Text("currency")=="KRW");catalog_prices_confirmed[plan_code]=valid;price_labels[plan_code].Text=valid?"₩"+amount.ToString("N0",CultureInfo.GetCultureInfo("ko-KR")):T("금액 확인 필요","Price unavailable");purchase_buttons[plan_code].IsEnabled=!Services.AccessPreview.is_active&&(!Services.AccessPreview.effective_signed_in||valid);}};
 // The breakpoint grows with the largest price font: size 36 gives 36×22 = 792, which beats 700.
 // Column and row definitions are rebuilt only when the column count changes. Shared size groups
 // line up headers and benefits across cards only side by side; stacked cards clear them.
 Action plan_columns_update=()=>{double one_card_breakpoint=Math.Max(700d,price_labels.Values.Max(label=>label.FontSize)*22d);bool three_columns=plan_cards_grid.ActualWidth>=one_card_breakpoint;int columns=three_columns?3:1;if(plan_cards_grid.ColumnDefinitions.Count!=columns){plan_cards_grid.ColumnDefinitions.Clear();plan_cards_grid.RowDefinitions.Clear();for(int index=0;index<columns;index++)plan_cards_grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});for(int row=0;row<(three_columns?1:3);row++)plan_cards_grid.RowDefinitions.Add(new(){Height=GridLength.Auto});}for(int index=0;index<plan_cards.Count;index++){Grid.SetColumn(plan_cards[index],three_columns?index:0);Grid.SetRow(plan_cards[index],three_columns?0:index);plan_cards[index].Margin=new(0,0,three_columns&&index<2?12:0,16);if(three_columns){card_headers[index].SharedSizeGroup="membership_card_header";card_benefits[index].SharedSizeGroup="membership_card_benefits";}else{card_headers[index].ClearValue(DefinitionBase.SharedSizeGroupProperty);card_benefits[index].ClearValue(DefinitionBase.SharedSizeGroupProperty);}}};
 // Each call adds a three-row card of heading, benefits and button. The call order (free, basic,
 // annual) sets each card's column or row index in plan_cards_grid.
 void PlanCard(string title_ko,string title_en,TextBlock price,Button button,params UIElement[] benefits){
  var header=new RowDefinition{Height=GridLength.Auto};var benefit_row=new RowDefinition{Height=GridLength.Auto};
  var layout=new Grid();layout.RowDefinitions.Add(header);layout.RowDefinitions.Add(benefit_row);layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  var heading=PageStack(PageSubtitle(title_ko,title_en),price);Grid.SetRow(heading,0);layout.Children.Add(heading);
  var benefit_list=PageStack(benefits);Grid.SetRow(benefit_list,1);layout.Children.Add(benefit_list);
  Grid.SetRow(button,2);layout.Children.Add(button);
  var card=new Border{Child=layout};plan_cards.Add(card);card_headers.Add(header);card_benefits.Add(benefit_row);plan_cards_grid.Children.Add(card);}
 // Support buttons are capped at the row's width, never below 1, so long labels wrap instead of
 // overflowing.
 plan_cards_grid.SizeChanged+=(_,_)=>plan_columns_update();support_row.SizeChanged+=(_,_)=>{foreach(Button button in support_row.Children)button.MaxWidth=Math.Max(1d,support_row.ActualWidth);};
 // Preview membership shows first because it needs no server. Otherwise the catalog loads before
 // the signed-in entitlement refresh.
 Loaded+=async(_,_)=>{if(first_load_started)return;first_load_started=true;await Run(async()=>{if(Services.Membership.is_preview_membership)await membership_refresh();await catalog_refresh();if(!Services.Membership.is_preview_membership)await membership_refresh();});};
 AddCard("이용권 구매 전 확인해요","Before you buy",Safety(Line("더 진행한 콘텐츠가 있어도 기본 콘텐츠는 계속 이용할 수 있어요.","The default content remains available while you use your existing progress."),Line("이용권 만료 뒤에는 자동 갱신 없이 새 이용권을 구매해야 해요.","When access expires, there is no automatic renewal and you must buy another plan."),Line("업그레이드·다운그레이드는 이 버전에서 지원하지 않아요.","Upgrading and downgrading are not supported in this version.")),true);
 var free_button=Button("무료로 시작하기","Start for free");
 PlanCard("무료","Free",new TextBlock{Text=T("0원","₩0"),Style=TryFindResource("ProductPriceHeader") as Style},free_button,Line("TORROZA Project와 Minecraft Academy 전체 미션","All TORROZA Project and Minecraft Academy missions"),Line("AI는 질문을 돕는 영감 기능이며 자동 채점이나 제출 대행을 하지 않아요.","AI is for question inspiration and does not automatically grade or submit assignments."));
 PlanCard("월간 이용권","Monthly plan",price_labels["basic"],purchase_buttons["basic"],Line("원격 강의","Live classes"),Line("검토된 개인 녹화 제공","Private recordings after review"),Line("강의 일정 확인","See scheduled classes"),Line("AI 리포트","AI report"),Line("정기 결제·자동 갱신 없이 선택한 30일 동안 이용해요.","Use the 30 days you chose, without a recurring charge or automatic renewal."));
 PlanCard("연간 이용권","Annual plan",price_labels["annual"],purchase_buttons["annual"],Line("원격 강의","Live classes"),Line("검토된 개인 녹화 제공","Private recordings after review"),Line("강의 일정 확인","See scheduled classes"),Line("AI 리포트","AI report"),Line("정기 결제·자동 갱신 없이 선택한 365일 동안 이용해요.","Use the 365 days you chose, without a recurring charge or automatic renewal."));
 // Needed for the SharedSizeGroup names set in plan_columns_update to take effect across cards.
 Grid.SetIsSharedSizeScope(plan_cards_grid,true);plan_cards_grid.MaxWidth=1040;plan_cards_grid.HorizontalAlignment=HorizontalAlignment.Center;
 var current=Card(PageStack(PageSubtitle("현재 요금제","Current plan"),membership_status,membership_detail),true);
 Item("membership_page.card.current",current);
 // The Korean text adds PurchaseNotice only when the language is not "en"; the English text always
 // includes it.
 var checkout_info=DisclosurePanel("자동 결제 안내","Automatic payment","정기 결제나 자동 갱신은 없어요. 선택한 구매 주기가 끝나면 이용권도 끝나요."+(Services.Preferences.Language=="en" ? "" : " "+PurchaseNotice()),"There is no recurring charge or automatic renewal. Your plan ends when the selected purchase period ends. "+PurchaseNotice());
 Item("membership_page.section.checkout_info",checkout_info);
 // Each iteration's closure captures its own plan code, so each button buys its own plan.
 foreach(string current_plan_code in new[]{"free","basic","annual"}){
  Func<Task> buy_plan=async()=>
  {if(current_plan_code=="free"){Notice(T("TORROZA Project와 Minecraft Academy 전체 미션을 무료로 이용할 수 있어요.","Use TORROZA Project and all Minecraft Academy missions for free."));return;}
   // The checks run in order: preview throws first, then signed-out users go to login, and only
   // then are the session and the confirmed price checked.
   if(Services.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 결제하지 않아요. 모든 권한으로 돌아가 실제 상품과 금액을 확인해 주세요.","Checkout is disabled in preview. Return to All access and confirm the actual product and amount."));
   if(!Services.AccessPreview.effective_signed_in){Services.Navigate(new LoginPage(Services));return;}
   Services.Session.VerifyGeneration(expected_generation);if(!catalog_prices_confirmed[current_plan_code])throw new InvalidOperationException(T("서버 요금표를 먼저 확인해 주세요.","Confirm the server price catalog first."));
   // Reuses the plan's fixed request id. The generation is checked again before the returned URL
   // is opened.
   var checkout=await Services.Membership.CreateTossCheckoutAsync(current_plan_code,checkout_request_ids[current_plan_code],Cancellation);Services.Session.VerifyGeneration(expected_generation);
   // UseShellExecute hands the checkout URL to the system's default browser.
   Process.Start(new ProcessStartInfo(checkout.AbsoluteUri){UseShellExecute=true});
   Notice(T("결제 창을 열었어요. 완료 후 이용권 다시 확인을 눌러 주세요. 창을 닫은 것만으로 결제가 완료되지는 않아요.","Checkout opened. Select Refresh membership afterwards. Closing the browser does not confirm payment."));};
  (current_plan_code=="free"?free_button:purchase_buttons[current_plan_code]).Click+=async(_,_)=>await Run(buy_plan);}
 Button refresh=Support("membership_page.button.refresh",Line("이용권 다시 확인","Refresh membership")); refresh.Click+=async(_,_)=>await Run(membership_refresh);
 // Runs the same ordered sequence as the first load, so both prices and the entitlement are read
 // again.
 Button restore=Support("membership_page.button.restore",Line("구매했다면 이용권 다시 확인","If you purchased, refresh")); restore.Click+=async(_,_)=>await Run(async()=>{if(Services.Membership.is_preview_membership)await membership_refresh();
  await catalog_refresh();if(!Services.Membership.is_preview_membership)await membership_refresh();});
 // Navigates directly without Run, because no async work is involved.
 var learning=Support("membership_page.button.learning",Line("TORROZA Project","TORROZA Project"));learning.Click+=(_,_)=>Services.Navigate(new ObbeRex.Frontend.TorrozaProject.ProjectListPage(Services));
 var support=Support("membership_page.button.support",Line("고객 센터","Support"));support.Click+=async(_,_)=>await Run(()=>{Services.open_modal(new AccountInformationPage(Services,"support"));return Task.CompletedTask;});
 var terms=Support("membership_page.button.terms",Line("이용 약관","Terms"));terms.Click+=async(_,_)=>await Run(()=>{Services.open_modal(new AccountInformationPage(Services,"terms"));return Task.CompletedTask;});
 var privacy=Support("membership_page.button.privacy",Line("개인정보 처리방침","Privacy"));privacy.Click+=async(_,_)=>await Run(()=>{Services.open_modal(new AccountInformationPage(Services,"privacy"));return Task.CompletedTask;});
 // The order of these children sets the left-to-right order of the wrapped support buttons.
 support_row.Children.Add(refresh);support_row.Children.Add(restore);support_row.Children.Add(learning);support_row.Children.Add(support);support_row.Children.Add(terms);support_row.Children.Add(privacy);
 Add(Area("현재 계정 상태 및 남은 이용 시간을 한 번에 확인해요","Check your account status and remaining access in one place",current,plan_cards_grid,checkout_info,support_row));}
}
