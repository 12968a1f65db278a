/*
 * On first access, loads the boss appearances from an embedded JSON resource, validates each one
 * and caches the array in _all.
 */
using System.IO;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    internal static class BossPassengerCatalog
    {
        private static DriverAppearance[] _all;
        internal static DriverAppearance[] All
        {
            get
            {
                if(_all!=null)return _all;
                // If the resource is missing, the null stream becomes an InvalidDataException
                // instead of failing later on a null stream.
                using(var stream=typeof(BossPassengerCatalog).Assembly.GetManifestResourceStream(
                    "SPTVFX.VehicleOccupants.bosses.json")
                        ??throw new InvalidDataException("Boss appearances are missing."))
                using(var reader=new StreamReader(stream))
                    _all=JsonConvert.DeserializeObject<DriverAppearance[]>(reader.ReadToEnd());
                if(_all==null||_all.Length==0)
                    throw new InvalidDataException("Boss appearances are empty.");
                foreach(var appearance in _all)
                    DriverAppearanceData.Validate(appearance);
                return _all;
            }
        }
    }
}
