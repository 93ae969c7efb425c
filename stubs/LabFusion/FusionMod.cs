// Stand-in for LabFusion's mod class: the Fusion version this game runs.
using System;

namespace LabFusion;

public static class FusionMod
{
    public static readonly Version Version = new(1, 0, 0);
}
