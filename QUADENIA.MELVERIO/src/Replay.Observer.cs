using EFT;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Implicit values run from 0 in order, so reordering changes stored numbers.
    /// </summary>
    public enum DemoRouteEngineProfile { SportsCar, NormalCar, Truck }

    public enum DollyPathInterpolation { Bounded, Linear, CatmullRom, /* bounded Hermite through the keys' own timing */ KeyframedTangents = Bounded }
}
