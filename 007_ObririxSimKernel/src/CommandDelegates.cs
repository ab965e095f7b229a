/*
 * Delegate shapes for decoding a command from a SimReader, encoding it to a SimWriter, validating
 * it and executing it.
 */
namespace Obririx.Sim.Kernel;

public delegate T CommandDecoder<out T>(ref SimReader r) where T : Command;

public delegate void CommandEncoder<in T>(SimWriter w, T command) where T : Command;

public delegate void CommandExecutor<in T>(CommandContext ctx, T command) where T : Command;

public delegate CommandResult CommandValidator<in T>(CommandReadContext ctx, T command) where T : Command;
