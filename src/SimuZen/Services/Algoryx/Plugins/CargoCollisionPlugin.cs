/*
 * Declares an empty class with no members or behaviour.
 */
namespace SimuZen.Services.Algoryx.Plugins
{
    public class CargoCollisionPlugin { }
}
