/*
 * Declares an empty class with no members or behaviour.
 */
namespace SimuZen.Services.Algoryx
{
    public class AlgoryxCollisionsService { }
}
