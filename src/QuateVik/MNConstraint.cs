/*
 * Declares an empty class with no members, state or behaviour.
 */
namespace QuateVik
{
    public class MNConstraint
    {
    }
}
