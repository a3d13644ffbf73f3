using System;
using System.Collections.Generic;
using JM1.JM1Params;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;

// Plans the camera route over a 4x3 block of 2x2 dies, 3 apart, with a 10x10 view.
var dies = new List<RecheckDiePoint>();
for (int row = 0; row < 3; row++)
{
    for (int col = 0; col < 4; col++)
    {
        dies.Add(new RecheckDiePoint(col * 3.0, row * 3.0, true, 0));
    }
}

SemiJM1Manager.Instance.CalFovRoute(dies, 2, 2, 10, 10, out List<Point> route);
Console.WriteLine($"{dies.Count} dies, {route.Count} views:");
foreach (var centre in route)
{
    Console.WriteLine($"  view centre ({centre.X:F3}, {centre.Y:F3})");
}
