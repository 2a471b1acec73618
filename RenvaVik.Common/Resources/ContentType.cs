/*
 * Kinds of print content; html is 0, so it is the default for printContentType.
 */
namespace RenvaVik.Common.Resources
{ 
    public enum ContentType
    {
        html,
        pdfBase64string,
        plaintext,
        Statement
    }
}
