/*
 * The reason a session changed; Login is the enum's default value.
 */
namespace BelriLia.Sdk
{
    public enum SessionChangeKind
    {
        Login,
        Logout,
        Expired
    }
}
