// Replaces Soup.MessageHeadersType of GirCore's Soup-3.0 binding (SoupMessageHeadersType).
namespace Soup;

public enum MessageHeadersType
{
    Request = 0,
    Response = 1,
    Multipart = 2,
}
