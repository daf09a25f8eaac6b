using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeZa.Core.Auth;

public enum AuthError
{
    InvalidResponse,
    ServerError,
    NetworkError
}
