/*
 * Reads bundled learning content from fixed paths under a base directory. The agent catalog JSON
 * is parsed on first access and then cached. Lesson HTML and project question files are read from
 * disk on every call.
 */
namespace ObbeRex.Product.TorrozaAgent.LearningContent;

using System.Text.Json.Nodes;
using ObbeRex.Backend.Common;

public sealed class LearningCatalog(string baseDirectory)
{
	private JsonNode? catalog;

	public JsonNode Data => this.catalog ??= JsonNode.Parse(File.ReadAllText(Path.Combine(baseDirectory, "ObbeRex/product/torroza_agent/learning_content/desktop_agent_content.json"))) ?? throw new InvalidDataException("학습 콘텐츠가 없습니다.");

	public IEnumerable<JsonNode> Packs => ServerJson.Items(this.Data, "packs");

	/// <summary>
	/// A plain string value is returned as is. Otherwise the entry for the language is read, with
	/// the ko entry passed as the fallback.
	/// </summary>
	public static string Localized(JsonNode? value, string language) => value is JsonValue scalar ? scalar.GetValue<string>() : ServerJson.Text(value, language, ServerJson.Text(value, "ko"));

	public string ReadOfflineHtml(string filename)
	{
		if (Path.GetFileName(filename) != filename || !filename.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("수업 파일 이름을 확인해 주세요.");
		return File.ReadAllText(Path.Combine(baseDirectory, "ObbeRex/product/torroza_agent/learning_content", filename));
	}

	public JsonNode ProjectQuestions(string language)
	{
		// Any language other than en gets the default file.
		string filename = language == "en" ? "portal_project_content_en.json" : "portal_project_content.json";
		return JsonNode.Parse(File.ReadAllText(Path.Combine(baseDirectory, "ObbeRex/product/torroza_project/curriculum", filename))) ?? throw new InvalidDataException("프로젝트 문항이 없습니다.");
	}
}
