// Replaces Soup.MessageHeadersType of GirCore's Soup-3.0 binding (SoupMessageHeadersType).
namespace Soup;

public enum MessageHeadersType
{
    Response = 1,
}
