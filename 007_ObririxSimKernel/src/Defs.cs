/*
 * Definitions parsed from JSON, each with an Id and canonical binary form.
 */
using System.Text.Json;

namespace Obririx.Sim.Kernel;

public delegate T DefParser<out T>(JsonElement json) where T : class, IDef;

public interface IDef
{
    string Id { get; }

    void WriteCanonical(SimWriter w);
}
