/*
 * Shows an introduction screen for one of two learning experiences and then sends the user into
 * it. The constructor takes the experience string: "project" selects the TORROZA Project texts,
 * buttons and destination, and any other value selects the Minecraft Agent ones. The primary
 * button navigates to the chosen experience and the back button returns to the home page. When a
 * source rectangle is given and the system allows client-area animation, the scene plays an
 * entrance animation on load while the text fades in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.App;public sealed class ExperienceIntroductionPage:ProductPage{
/// <summary>
/// Exactly "project" selects the project path everywhere on this page; any other value, including
/// null, selects the agent path.
/// </summary>
public string experience{get;}
public ExperienceIntroductionPage(AppServices services,string experience,Rect? entrance_bounds=null):base(services,experience=="project"?FrontendExperienceArea.TorrozaProject:FrontendExperienceArea.TorrozaAgent){
 this.experience=experience;
 var introduction=PageStack(
  PageSubtitle(experience=="project"?"TORROZA Project로 시작할게요":"Minecraft Agent Student Practice로 시작할게요",experience=="project"?"Start with TORROZA Project":"Start with Minecraft Agent Student Practice",PageSubtitleHeights.Title),
  Copy(experience=="project"?"이제 실제 실습을 위해, 먼저 짧은 수업과 진행 예정인 작업을 모아 둔 교실로 안내할게요. 작업은 교사가 만들고 공개할 때만 나타나요. 실제 결과물과 제출은 컴퓨터 안이 아니라 Minecraft Education 창에서만 이루어져요.":"이제 실제 실습을 위해, 먼저 짧은 수업과 밤에 하는 마인크래프트 공부를 모아 둔 교실로 안내할게요. 집에서 공부하는 마인크래프트는 자동으로 채점되지 않아요. 실제 결과물과 제출은 컴퓨터 안이 아니라 Minecraft Education 창에서만 이루어져요. 이 문과 강의실은 TORROZA Project에서 승급·시험을 볼 때 함께 쓰는 공간으로 이어져요.",22,400));
 introduction.Width=520;introduction.HorizontalAlignment=HorizontalAlignment.Center;introduction.VerticalAlignment=VerticalAlignment.Center;
 var scene=new Grid();scene.Children.Add(introduction);
 // Keeps a 32-pixel margin on each side but never narrows below 180; for example, a 200-pixel-wide
 // page gives 136, which is raised to 180.
 SizeChanged+=(_,_)=>introduction.MaxWidth=Math.Max(180,ActualWidth-64);
 Button back=Button("이전 페이지로","Back");back.HorizontalAlignment=HorizontalAlignment.Center;back.Click+=async(_,_)=>await Run(()=>{Services.Navigate(new HomePage(Services));return Task.CompletedTask;});
 // For the agent path, signed-in users go to the academy and others to a lesson built from the
 // pack whose id is "minecraft-build"; First throws if no such pack is loaded.
 Task open_current_experience(){if(experience=="project")Services.Navigate(new ObbeRex.Frontend.TorrozaProject.ProjectListPage(Services));else if(Services.AccessPreview.effective_signed_in)Services.Navigate(new ObbeRex.Frontend.TorrozaAgent.AcademyPage(Services));else Services.Navigate(new ObbeRex.Frontend.TorrozaAgent.LessonPage(Services,Services.Learning.Packs.First(pack=>pack.Text("id")=="minecraft-build")));return Task.CompletedTask;}
 // Opacity is set to 0 only inside this branch, so without animation, bounds or a host window the
 // text is shown at once.
 Loaded+=(_,_)=>{if(SystemParameters.ClientAreaAnimation&&entrance_bounds is Rect source&&Window.GetWindow(scene) is Window host){
   ProductTheme.entrance_play(scene,source,host);var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
   // Text stays hidden, then fades in from 140 ms and finishes at 390 ms, before the 440 ms move ends.
   introduction.Opacity=0;introduction.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(250)){BeginTime=TimeSpan.FromMilliseconds(140),EasingFunction=ease});
  }
 };
 Button access=Button(experience=="project"?"TORROZA Project 입문하기":"Minecraft Agent Student Practice 시작하기",experience=="project"?"Open TORROZA Project":"Open Minecraft Agent");access.Style=(Style)FindResource("TORROZA_branded_primary_button");access.HorizontalAlignment=HorizontalAlignment.Center;access.Click+=async(_,_)=>await Run(open_current_experience);
 // The button row goes inside the introduction stack, so it is centred and fades in with the text.
 var row=ProductTheme.Row(access,back);row.HorizontalAlignment=HorizontalAlignment.Center;introduction.Children.Add(row);Add(Area("","",Id("introduction",scene)));Item("introduction_page.introduction",introduction);}
}
