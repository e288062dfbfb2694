/*
 * Holds a user's username and fullname as two public fields.
 */
namespace RunWatch
{
    public class GooseData
    {
        public string username;
        public string fullname;
    }
}
