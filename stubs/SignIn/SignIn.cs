// Stand-in for the sign-in service: prints a JWT signed with the back end's key (Jwt:Key of
// src/appsettings.json) that carries the claims the back end reads.
// Usage, from the repository's root: dotnet run --project stubs/SignIn -- idUsuario idRol cacheToken
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

public static class SignIn
{
    public static void Main(string[] args)
    {
        string key = JsonDocument.Parse(File.ReadAllText("src/appsettings.json")).RootElement.GetProperty("Jwt").GetProperty("Key").GetString()!;
        Console.WriteLine(Token(key, int.Parse(args[0]), int.Parse(args[1]), args[2]));
    }

    public static string Token(string key, int idUsuario, int idRol, string cacheToken)
    {
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.UserData, idUsuario.ToString()),
                new Claim(ClaimTypes.Role, idRol.ToString()),
                new Claim("cacheToken", cacheToken)
            }),
            Expires = DateTime.UtcNow.AddHours(8),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
        });
    }
}
