/*
 * Declares ChannelState, a public model class that has no members.
 */
namespace DrariVex.Model
{
    public class ChannelState
    {
    }
}
