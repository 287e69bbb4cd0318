namespace Shared.Client.Tokens;

/// The Controller's signed proof of the user's authentication (a JWT).
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }
    public ClaimsTokenInfo Info { get; }

    public override bool Equals(object? obj) => obj is ClaimsToken other && other.Token == Token;

    public override int GetHashCode() => Token.GetHashCode();
}
