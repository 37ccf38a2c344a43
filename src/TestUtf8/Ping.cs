/*
 * Declares an empty public class that has no members.
 */
namespace TestUtf8
{
    public class Ping
    {
    }
}
