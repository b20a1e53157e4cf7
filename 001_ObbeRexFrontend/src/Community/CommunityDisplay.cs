/*
 * Decides which community boards the current account may write to, and formats server timestamps
 * for display in the user's language.
 */
using ObbeRex.Frontend.App;

namespace ObbeRex.Frontend.Community;

static class CommunityDisplay{
    public static IReadOnlyList<string> post_editor_board_codes_get(AppServices services){
        if(!services.AccessPreview.effective_signed_in ||
            (services.AccessPreview.visible_account?.IsTester ?? false))return Array.Empty<string>();
        var boards=
            services.Membership.HasPaidAccess
                ?(IReadOnlyList<string>)new List<string>{"everyday","tips","questions","suggestions"}
                :new List<string>{"suggestions"};
        var write_boards=boards.ToList();
        if(services.AccessPreview.can_publish_community_notices){
            // Inserting notices and then events at index 0 puts notices first. A paid publisher
            // gets notices, events, everyday, tips, questions, suggestions.
            write_boards.Insert(0,"events");
            write_boards.Insert(0,"notices");
        }
        return write_boards;
    }

    public static string date_text_get(string server_date,string language_code){
        // Text that does not parse comes back unchanged. Otherwise it is shown in local time.
        if(!DateTimeOffset.TryParse(server_date,out var date_time))return server_date;
        var local=date_time.ToLocalTime();
        return local.ToString(
            language_code=="en"?"MMM d, yyyy · HH:mm":"yyyy.MM.dd · HH:mm",
            System.Globalization.CultureInfo.GetCultureInfo(language_code=="en"?"en-US":"ko-KR")
        );
    }
}
