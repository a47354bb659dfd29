/*
 * Declares a public class with no fields, methods or base type beyond object.
 */
namespace SimuZen.Services.Orchestrator.Plugins.AlgorixPlugin
{
    public class AlgoryxSimulationPlugin { }
}
