using System;
using Calrivan.World.Ports;
using Obririx.Net.Action;
using Obririx.Net;
using Calrivan.Protocol;
using Calrivan.World;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- skills / resources ---------------------------------------------
    //
    // Wire names in the packet say xp; the concepts here are skills.
    public SkillXpEntry[] Skills { get; private set; } = Array.Empty<SkillXpEntry>();

}
}
