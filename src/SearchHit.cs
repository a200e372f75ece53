/*
 * Immutable search result pairing a DocRow with a snippet string, compared by value.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace AIWritingPal
{
    public sealed record SearchHit(DocRow Row, string Snippet);
}
