/*
 * Declares an abstract Zenject installer base with no bindings of its own.
 */
namespace ProSim
{
    public abstract class ProductInstaller : Zenject.Installer { }
}
