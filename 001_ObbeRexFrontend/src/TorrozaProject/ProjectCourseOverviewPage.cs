/*
 * Builds the page for one curriculum group. The constructor reads the group's intro from
 * "step_intros", then picks the "substeps" whose "group" equals the id and renders each one as a
 * card. The static helpers give the display titles, join text stored as a string or an array into
 * markdown paragraphs, and turn worked-example JSON into nested panels by recursion.
 */
using System.Text.Json.Nodes;
using System.Windows.Controls;
namespace ObbeRex.Frontend.TorrozaProject;
using Common;
using App;
using Backend.Common;

// Curriculum page: introduction, goals and worked examples of one course.
public sealed class ProjectCourseOverviewPage : ObbeRex.Frontend.Common.ProductPage
{
    public ProjectCourseOverviewPage( ObbeRex.Frontend.App.AppServices services, JsonNode curriculum, string group_id ) : base( services,
        $"{group_id} · {ProjectCurriculumPresentation.course_title( group_id )}" )
    {
        Body.MaxWidth = 1000;
        // If "step_intros" or the group key is missing, intro is null, so paragraphs_get returns
        // "" and an empty markdown view is still added.
        var intro = curriculum[ "step_intros" ]?[ group_id ];
        Body.Children.Add( NativeMarkdownView.markdown_render( ProjectCurriculumPresentation.paragraphs_get( intro?[ "intro" ] ), 16 ) );
        Body.Children.Add( ProductTheme.Text( T( "이 과정에서 생각할 내용", "What you will explore" ), 24, true ) );
        // Substeps keep their order from the source array. A group with no matching substeps gets
        // only this heading.
        foreach( var substep in ServerJson.Items( curriculum, "substeps" ).Where( step => ServerJson.Text( step, "group" ) == group_id ) )
        {
            // Title, goals and worked example share one course card.
            var content = new StackPanel();
            content.Children.Add( ProductTheme.Text( ServerJson.Text( substep, "title" ), 20, true ) );
            content.Children.Add( NativeMarkdownView.markdown_render( ProjectCurriculumPresentation.paragraphs_get( substep[ "goals" ] ), 16 ) );
            if( substep[ "workedExample" ] is { } example )
                content.Children.Add( new Expander { Header = T( "작성 예시", "Example" ), Content = ProjectCurriculumPresentation.example_render( example ) } );
            Body.Children.Add( ProductTheme.Card( content ) );
        }
    }
}

internal static class ProjectCurriculumPresentation
{
    public static readonly string[] course_order = [ "D", "A", "B", "C", "E", "F" ];
    /// <summary>
    /// Unknown ids fall through to themselves, so group "G" gets the page title "G · G".
    /// </summary>
    public static string course_title( string group_id ) => group_id switch
    {
        "D" => "Domain Project",
        "A" => "Artificial Intelligence",
        "B" => "Bigdata",
        "C" => "Coding",
        "E" => "Entrepreneurship",
        "F" => "Final Reflection",
        _ => group_id,
    };
    // Authored instruction text may be serialized as a string or paragraph array.
    public static string paragraphs_get( JsonNode? value ) => value switch
    {
        JsonValue value_object when value_object.TryGetValue<string>( out var text ) => text ?? "",
        JsonArray array => string.Join( "\n\n", array.Select( paragraphs_get ).Where( paragraph => paragraph.Length > 0 ) ),
        _ => "",
    };
    // Renders text, lists and nested titled items of a worked example.
    public static StackPanel example_render( JsonNode? example )
    {
        var panel = new StackPanel { Margin = new System.Windows.Thickness( 12, 8, 4, 12 ) };
        // Null, numbers and booleans match no case, so they return an empty panel that has only
        // its margin.
        switch( example )
        {
            case JsonValue value when value.TryGetValue<string>( out var text ):
                panel.Children.Add( NativeMarkdownView.markdown_render( text ?? "", 15 ) );
                break;
            case JsonArray array:
                // OfType skips null array entries, which a JsonArray can hold.
                foreach( var item in array.OfType<JsonNode>() ) panel.Children.Add( example_render( item ) );
                break;
            case JsonObject item:
                // Each lookup's result is passed as the default for the key before it, so "title"
                // wins over "name", and "name" wins over "label".
                var title = ServerJson.Text( item, "title", ServerJson.Text( item, "name", ServerJson.Text( item, "label" ) ) );
                if( title.Length > 0 ) panel.Children.Add( ProductTheme.Text( title, 17, true ) );
                var description = paragraphs_get( item[ "description" ] );
                if( description.Length > 0 ) panel.Children.Add( NativeMarkdownView.markdown_render( description, 15 ) );
                // Every key that is present is rendered in this fixed order. Each nested panel
                // adds its own 12-pixel left margin, so an object inside an "items" array sits 36
                // pixels in from this panel's parent.
                foreach( var key in new[] { "items", "subitems", "categories", "criteria", "bullets", "rows", "columns", "content" } )
                    if( item[ key ] is { } nested_item ) panel.Children.Add( example_render( nested_item ) );
                break;
        }
        return panel;
    }
}
