/*
 * Encodings and decodings a value can take: HL7, XML, Base64, URL and HL7 quotes have both
 * directions, while CSV and JSON only encode.
 */
namespace DravaZo.Functions
{
    public enum Encodings
    {
        None,
        HL7Encode,
        XMLEncode,
        CSVEncode,
        JSONEncode,
        Base64Encode,
        HL7Decode,
        XMLDecode,
        Base64Decode,
        URLEncode,
        URLDecode,
        HL7QuotesEncode,
        HL7QuotesDecode
    }
}
