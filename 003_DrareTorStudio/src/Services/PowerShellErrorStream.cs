using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DrareTor.Studio.Services;

/// <summary>
/// Turns a PowerShell error stream into the text a user is meant to read.
///
/// Windows PowerShell writes errors from a non-console host as CLIXML rather than plain text: a
/// "#&lt; CLIXML" header, an &lt;Objs&gt; document, and inside it the real message inside &lt;S S="Error"&gt;
/// elements with "_x000A_" escapes for line breaks. Without decoding, an operator reads XML where the
/// reason should be.
///
/// The decode has to deal with what comes after the document too, not only inside it: Windows PowerShell
/// 5.1 can emit its own error stream as CLIXML and then append a plain continuation line to the same text.
/// Anything that does not decode falls back to removing the tag.
/// </summary>
public static class PowerShellErrorStream
{
    /// <summary>The marker Windows PowerShell uses to introduce a serialized error stream.</summary>
    public const string Marker = "#< CLIXML";

    public static bool IsClixml(string? text)
    {
        return !string.IsNullOrEmpty(text) && text.Contains(Marker, StringComparison.Ordinal);
    }

    /// <summary>
    /// Text that is already readable is returned unchanged; CLIXML is decoded; anything that cannot be
    /// decoded has the wrapper removed so the user sees the message rather than the markup.
    /// </summary>
    public static string Decode(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (!IsClixml(text))
        {
            return text;
        }

        var markerAt = text.IndexOf(Marker, StringComparison.Ordinal);
        // The marker itself contains '<', so the search starts after it to find the document's
        // first tag rather than the marker's. IsClixml has already passed, so markerAt is never
        // negative here.
        var documentStart = text.IndexOf('<', markerAt < 0 ? 0 : markerAt + Marker.Length);
        if (documentStart < 0)
        {
            return Strip(text);
        }

        try
        {
            // The last closing tag is used so that plain text appended after the document is not
            // parsed as XML. If the tag is missing or sits before the document, the rest of the
            // text is parsed, and a parse failure ends in Strip.
            var objsEnd = text.LastIndexOf("</Objs>", StringComparison.OrdinalIgnoreCase);
            var document = XDocument.Parse(objsEnd < documentStart
                ? text[documentStart..]
                : text[documentStart..(objsEnd + "</Objs>".Length)]);

            // S elements marked as errors are the real messages. Stream names can be Error, Setting,
            // Warning or Debug; only Error belongs in what the user reads.
            var messages = document
                .Descendants()
                .Where(static element => string.Equals(element.Name.LocalName, "S", StringComparison.Ordinal))
                .Where(static element => string.Equals((string?)element.Attribute("S"), "Error", StringComparison.Ordinal))
                .Select(static element => Unescape(element.Value))
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            // Each message may already carry its own line breaks from "_x000A_"; the join only
            // separates messages.
            var structured = messages.Count > 0 ? string.Join(Environment.NewLine, messages).Trim() : string.Empty;

            // Text PowerShell wrote after the CLIXML document in the same stream: the markup names the type
            // of failure while the continuation line names where, and only the pair is useful.
            var trailing = RemainderAfterClixml(text);

            if (structured.Length > 0 && trailing.Length > 0)
            {
                return structured + Environment.NewLine + trailing;
            }

            if (structured.Length > 0)
            {
                return structured;
            }

            if (trailing.Length > 0)
            {
                return trailing;
            }

            // Objects that were written to the error stream rather than used as errors render through an
            // explicit ToString call.
            var objectText = document
                .Descendants()
                .FirstOrDefault(static element => string.Equals(element.Name.LocalName, "ToString", StringComparison.Ordinal));
            if (objectText != null && !string.IsNullOrWhiteSpace(objectText.Value))
            {
                return Unescape(objectText.Value).Trim();
            }
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            // Fall through to removing the wrapper.
        }

        // This is reached when parsing fails, or when the document holds neither error text,
        // trailing text nor a ToString value.
        return Strip(text);
    }

    /// <summary>
    /// Whatever a PowerShell host wrote after the end of the CLIXML document in the same text stream, as
    /// the ordinary message it is meant to be.
    /// </summary>
    private static string RemainderAfterClixml(string text)
    {
        var end = text.LastIndexOf("</Objs>", StringComparison.OrdinalIgnoreCase);
        // This is empty when there is no closing tag, so text that never decoded is not repeated
        // as trailing text.
        return end < 0 ? string.Empty : text[(end + "</Objs>".Length)..].Trim();
    }

    private static string Strip(string text)
    {
        var markerAt = text.IndexOf(Marker, StringComparison.Ordinal);
        // Only the header is removed; any markup after it is kept and trimmed.
        return (markerAt < 0 ? text : text[(markerAt + Marker.Length)..]).Trim();
    }

    /// <summary>
    /// PowerShell escapes characters that are not representable in XML as _xHHHH_ with the code in hex.
    /// </summary>
    private static string Unescape(string value)
    {
        if (!value.Contains("_x", StringComparison.Ordinal))
        {
            return value;
        }

        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            // A match needs seven characters, "_x" plus four hex digits plus "_", so index + 6
            // must still be inside the string. For example, "a_x000A_b" becomes "a", a line feed,
            // then "b".
            if (value[index] == '_' &&
                index + 6 <= value.Length - 1 &&
                value[index + 1] == 'x' &&
                value[index + 6] == '_' &&
                int.TryParse(value.AsSpan(index + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out var code))
            {
                // Four hex digits fit in a char, so the cast cannot overflow.
                builder.Append((char)code);
                // Together with the loop's increment, this consumes all seven characters of the
                // escape.
                index += 6;
                continue;
            }

            builder.Append(value[index]);
        }

        return builder.ToString();
    }
}
