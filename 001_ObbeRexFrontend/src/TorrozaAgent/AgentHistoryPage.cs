/*
 * Fetches the user's saved records from the server and shows one card for each, with its title,
 * file save count and upload time, or a notice when the list is empty.
 */
using System;
using System.Linq;
using System.Windows;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class AgentHistoryPage : ProductPage
{
    public AgentHistoryPage(AppServices services) : base(services,services.Preferences.Text("나의 기록","My history"))
    {
        // The fetch starts on each Loaded event and is given the page's Cancellation token.
        Loaded += async (_, _) => await Run(async()=>{
            var rows=ServerJson.Items(await services.Results.ReadAsync(Cancellation),"records").ToArray();
            if (rows.Length==0) Body.Children.Add(ProductTheme.Text(T("아직 서버에 확인된 저장 기록이 없어요.","No confirmed save records yet."),16));
            foreach (var row in rows)
            {
                var card=new System.Windows.Controls.StackPanel();
                card.Children.Add(ProductTheme.Text(ServerJson.Text(row,"title"),20,true));
                card.Children.Add(ProductTheme.Text(T("파일 저장 횟수: ","File saves: ")+ServerJson.Number(row,"download_count"),16));
                // The upload time appears only when "uploaded_at" parses as a date and is shown in
                // local time; otherwise the card has no time line.
                if (DateTimeOffset.TryParse(ServerJson.Text(row,"uploaded_at"),out var uploaded)) card.Children.Add(ProductTheme.Text(uploaded.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),14));
                Body.Children.Add(ProductTheme.Card(card));
            }
        });
    }
}
