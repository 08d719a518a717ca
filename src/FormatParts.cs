/*
 * Value records for a split format string's pieces and placeholder code-and-meaning pairs.
 */
namespace OhMyToken;

/// <summary>格式字串切出的一段；IsToken 表示這段是佔位符而非字面文字。</summary>
internal readonly record struct FormatPart(bool IsToken, string Text);

internal readonly record struct Placeholder(string Code, string Meaning);
