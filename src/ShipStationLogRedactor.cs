/*
 * Masks API credentials and customer name, contact and address values in ShipStation log text,
 * then caps its length. Redact runs five regex passes in a fixed order: API-Key and Secret header
 * values are replaced whole, Name tags inside XML BillTo/ShipTo blocks are masked, then the listed
 * XML tags, then fields of JSON shipTo/from objects, then quoted name/value row pairs. All partial
 * masking goes through MaskText, and Truncate runs only after every pass.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Shipping.ShipStation;

public static class ShipStationLogRedactor
{
    private const string SensitiveFields = "Company|Phone|Email|Address1|Address2|City|PostalCode|CustomerCode|CustomerNotes|InternalNotes|NotesToCustomer|GiftMessage";

    private const string AddressFields = "name|company|street1|street2|street3|city|postalCode|phone|email|customerEmail|customerUsername|customerNotes|internalNotes|giftMessage|company_name|address_line1|address_line2|address_line3|city_locality|postal_code|signer";

    /// <summary>
    /// The value runs to the end of the line, so for "API-Key: abc123" everything after the
    /// separator becomes "&lt;redacted&gt;".
    /// </summary>
    private static readonly Regex HeaderRegex = new(
        @"(?<name>\b(?:API-Key|Secret)\b)(?<separator>\s*:?\s*)(?<value>[^\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex XmlAddressBlockRegex = new(
        @"(?<prefix><(?<block>BillTo|ShipTo)>)(?<body>.*?)(?<suffix></\k<block>>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex XmlNameRegex = new(
        @"<Name>(?<value>.*?)</Name>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex SensitiveXmlRegex = new(
        $@"<(?<tag>{SensitiveFields})>(?<value>.*?)</\k<tag>>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex CDataRegex = new(
        @"<!\[CDATA\[(?<value>.*?)\]\]>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The body excludes braces, so only a shipTo or from object with no nested object matches.
    /// </summary>
    private static readonly Regex AddressBlockRegex = new(
        @"(?<prefix>""(?:shipTo|from)""\s*:\s*\{)(?<body>[^{}]*)(?<suffix>\})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The value group accepts backslash escapes such as \", so escaped quotes do not end the match
    /// early.
    /// </summary>
    private static readonly Regex AddressNameRegex = new(
        $@"""(?<name>{AddressFields})""\s*:\s*""(?<value>(?:[^""\\]|\\.)*)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex EntryPrintRowRegex = new(
        @"'(?<name>""(?:company_name|address_line1|address_line2|address_line3|city_locality|postal_code|signer)"")',\s*'(?<value>[^']*)'",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public const int MaxLoggedLength = 65536;

    public static string Redact(string text)
    {
        // Null, empty or whitespace-only text is returned as is, without truncation.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        var result = HeaderRegex.Replace(text, match =>
            match.Groups["name"].Value + match.Groups["separator"].Value + "<redacted>");

        result = XmlAddressBlockRegex.Replace(result, block =>
            block.Groups["prefix"].Value +
            XmlNameRegex.Replace(block.Groups["body"].Value, name =>
                "<Name>" + MaskText(name.Groups["value"].Value) + "</Name>") +
            block.Groups["suffix"].Value);

        result = SensitiveXmlRegex.Replace(result, match =>
        {
            var value = match.Groups["value"].Value;
            // When the value is a CDATA section, the wrapper is kept and only its content is
            // masked.
            var cdataMatch = CDataRegex.Match(value);
            var redactedValue = cdataMatch.Success
                ? "<![CDATA[" + MaskText(cdataMatch.Groups["value"].Value) + "]]>"
                : MaskText(value);

            return $"<{match.Groups["tag"].Value}>{redactedValue}</{match.Groups["tag"].Value}>";
        });

        result = AddressBlockRegex.Replace(result, block =>
            block.Groups["prefix"].Value +
            AddressNameRegex.Replace(block.Groups["body"].Value, name =>
                $"\"{name.Groups["name"].Value}\":\"{MaskText(name.Groups["value"].Value)}\"") +
            block.Groups["suffix"].Value);

        result = EntryPrintRowRegex.Replace(result, match =>
            $"'{match.Groups["name"].Value}', '{MaskText(match.Groups["value"].Value)}'");

        // Truncating last means the masking passes also see the part of the text that gets cut
        // off.
        return Truncate(result, MaxLoggedLength);
    }

    /// <summary>
    /// Keeps the first two characters and stars the rest, capped at 12 stars: "Jonathan" becomes
    /// "Jo******", and a 30-character value gives 2 characters plus 12 stars, which hides its
    /// length. Values of three or fewer characters are fully starred.
    /// </summary>
    private static string MaskText(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        if (value.Length <= 3)
            return new string('*', value.Length);

        var maskedLength = Math.Min(value.Length - 2, 12);
        return value[..2] + new string('*', maskedLength);
    }

    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;

        // For a 65540-character value and a limit of 65536, this keeps 65536 characters and
        // appends "truncated 4 characters", so the result is longer than maxLength.
        return value[..maxLength] + $"\n... truncated {value.Length - maxLength} characters";
    }
}
