/*
 * Holds an API key value with its identifier, both required at initialization.
 */
using TordeTra.Shared.Models;

namespace MitaZo.TordeTra.Update.Domain.Models;

public class ApiKey
{
    public required string Value { get; init; }
    public required string Identifier { get; init; }
}
