/*
 * Turns notice input into HTML limited to a fixed set of tags and attributes, and derives plain
 * text from it. Sanitize parses the input inside a wrapper body and walks the tree. The walk
 * removes comments and dangerous elements, unwraps other unknown elements and prunes attributes.
 * ContentHtml sanitizes input that contains a listed tag and otherwise builds encoded paragraphs.
 * PlainText sanitizes first, then strips the markup.
 */
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Brilelin.Infrastructure.Public;

internal sealed partial class NoticeContentFormatter
{
    /// <summary>
    /// Elements outside this set are either unwrapped, keeping their children, or dropped whole.
    /// </summary>
    private static readonly HashSet<string> AllowedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "br", "h2", "h3", "h4", "strong", "em", "u", "s", "ul", "ol", "li", "blockquote",
        "a", "figure", "figcaption", "img", "table", "thead", "tbody", "tfoot", "tr", "th", "td"
    };
    /// <summary>
    /// Unlisted elements that are removed with all their content, so script or style bodies never
    /// survive as text.
    /// </summary>
    private static readonly HashSet<string> DangerousTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "object", "embed", "template"
    };
    private static readonly HashSet<string> AllowedFigureClasses = new(StringComparer.Ordinal)
    {
        "image", "table", "image-style-inline", "image-style-block", "image-style-side",
        "image-style-align-left", "image-style-align-right",
        "image-style-block-align-left", "image-style-block-align-right"
    };

    public string Sanitize(string? value)
    {
        var source = (value ?? string.Empty).Trim();
        // Input is capped at 20000 characters before parsing.
        if (source.Length > 20000)
            source = source[..20000];
        var document = new HtmlParser().ParseDocument("<!doctype html><html><body>" + source + "</body></html>");
        if (document.Body is null)
            return string.Empty;
        SanitizeChildren(document.Body);
        return document.Body.InnerHtml;
    }

    public string ContentHtml(string? value)
    {
        var source = (value ?? string.Empty).Trim();
        if (source.Length == 0)
            return string.Empty;
        // One opening or closing listed tag anywhere marks the input as HTML; '<pre>' does not
        // match because the word boundary after 'p' fails.
        if (AllowedTagRegex().IsMatch(source))
            return Sanitize(source);
        // For plain text, runs of blank lines split paragraphs, and each part is HTML-encoded
        // before line breaks become <br>, so 'a<b\n\nc' gives '<p>a&lt;b</p><p>c</p>'.
        return string.Join(string.Empty, ParagraphRegex().Split(source)
            .Select(paragraph => "<p>" + WebUtility.HtmlEncode(paragraph)
                .Replace("\r\n", "<br>", StringComparison.Ordinal)
                .Replace("\n", "<br>", StringComparison.Ordinal) + "</p>"));
    }

    public string PlainText(string? value)
    {
        // Block tags become a space so '<p>a</p><p>b</p>' yields 'a b', not 'ab'; reparsing then
        // drops inline tags and decodes entities.
        var text = BlockTagRegex().Replace(Sanitize(value), " ");
        var document = new HtmlParser().ParseDocument("<!doctype html><html><body>" + text + "</body></html>");
        return WhitespaceRegex().Replace(document.Body?.TextContent ?? string.Empty, " ").Trim();
    }

    private static void SanitizeChildren(INode parent)
    {
        // The child list is copied first because removing and reinserting nodes changes the live
        // collection; text nodes pass through untouched.
        foreach (var child in parent.ChildNodes.ToArray())
        {
            if (child.NodeType == NodeType.Comment)
            {
                child.Parent?.RemoveChild(child);
            }
            else if (child is IElement element)
            {
                if (!AllowedTags.Contains(element.LocalName))
                {
                    if (DangerousTags.Contains(element.LocalName))
                        element.Parent?.RemoveChild(element);
                    else
                    {
                        // An unknown element is cleaned first, then its children move up in front
                        // of it and it is removed, so its text survives without the tag.
                        SanitizeChildren(element);
                        var container = element.Parent;
                        if (container is not null)
                        {
                            foreach (var item in element.ChildNodes.ToArray())
                                container.InsertBefore(item, element);
                            container.RemoveChild(element);
                        }
                    }
                }
                else
                {
                    SanitizeAttributes(element);
                    SanitizeChildren(element);
                }
            }
        }
    }

    private static void SanitizeAttributes(IElement element)
    {
        // Attribute whitelist per tag; unlisted tags such as p or table lose every attribute.
        var allowed = element.LocalName switch
        {
            "a" => new HashSet<string>(["href", "target", "rel"], StringComparer.OrdinalIgnoreCase),
            "img" => new HashSet<string>(["src", "alt"], StringComparer.OrdinalIgnoreCase),
            "th" or "td" => new HashSet<string>(["colspan", "rowspan"], StringComparer.OrdinalIgnoreCase),
            "figure" => new HashSet<string>(["class"], StringComparer.OrdinalIgnoreCase),
            _ => new HashSet<string>()
        };

        foreach (var attribute in element.Attributes.ToArray())
        {
            if (!allowed.Contains(attribute.Name))
                element.RemoveAttribute(attribute.Name);
        }

        // Links keep href only if IsSafeLink accepts it and keep target only when it is exactly
        // '_blank'; rel is always set to 'noopener noreferrer'.
        if (element.LocalName == "a")
        {
            if (!IsSafeLink(element.GetAttribute("href")))
                element.RemoveAttribute("href");
            if (!string.Equals(element.GetAttribute("target"), "_blank", StringComparison.Ordinal))
                element.RemoveAttribute("target");
            element.SetAttribute("rel", "noopener noreferrer");
        }
        else if (element.LocalName == "img")
        {
            // Images keep src only as an absolute http or https URI, so relative image paths are
            // removed.
            if (!Uri.TryCreate(element.GetAttribute("src"), UriKind.Absolute, out var imageUri) ||
                imageUri.Scheme is not ("http" or "https"))
                element.RemoveAttribute("src");
        }
        else if (element.LocalName == "figure")
        {
            // Unknown class tokens are dropped and duplicates merged, so 'image image foo' becomes
            // 'image'; an empty result removes the attribute.
            var classList = (element.GetAttribute("class") ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(AllowedFigureClasses.Contains)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (classList.Length == 0)
                element.RemoveAttribute("class");
            else
                element.SetAttribute("class", string.Join(' ', classList));
        }
    }

    private static bool IsSafeLink(string? value)
    {
        // Protocol-relative '//host' values are rejected here, before the '/' check would accept
        // them.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("//", StringComparison.Ordinal))
            return false;
        if (value.StartsWith('/') || value.StartsWith('#') || value.StartsWith('?'))
            return true;
        // Anything else must be absolute with an http, https, mailto or tel scheme, so a bare
        // 'page.html' is rejected.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && uri.Scheme is "http" or "https" or "mailto" or "tel";
    }

    [GeneratedRegex("<\\/?(?:p|h[2-4]|strong|em|u|s|ul|ol|li|blockquote|a|br|figure|figcaption|img|table|thead|tbody|tfoot|tr|th|td)\\b", RegexOptions.IgnoreCase)]
    private static partial Regex AllowedTagRegex();
    [GeneratedRegex("\\r?\\n{2,}")]
    private static partial Regex ParagraphRegex();
    /// <summary>
    /// Matches whole block-level tags with their attributes; inline tags such as strong or a are
    /// left for the reparse in PlainText.
    /// </summary>
    [GeneratedRegex("</?(?:p|h[2-4]|ul|ol|li|blockquote|br|figure|figcaption|table|thead|tbody|tfoot|tr|th|td)\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockTagRegex();
    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();
}
