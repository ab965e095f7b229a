/*
 * Assembly-level attribute that names one scenario type per use. ModuleCatalog.Scenarios creates
 * each one through Activator with nonPublic set to true, so the annotations keep public
 * parameterless and non-public constructors from being trimmed away.
 */
using System.Diagnostics.CodeAnalysis;

namespace Obririx.Sim.Kernel;

/// <summary>
/// Declares a scenario type an assembly ships, found by <see cref="ModuleCatalog.Scenarios"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class SimScenarioAttribute : Attribute
{
    public SimScenarioAttribute(
        [DynamicallyAccessedMembers(
            DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
            | DynamicallyAccessedMemberTypes.NonPublicConstructors)] Type scenarioType)
    {
        ScenarioType = scenarioType;
    }

    [DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.NonPublicConstructors)]
    public Type ScenarioType { get; }
}
