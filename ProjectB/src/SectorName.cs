/*
 * Supplies display names for map sectors from two fixed tables indexed by sector number. Names
 * gives each sector's place name, with shared entries for deserted and water sectors, and
 * SeaNamesMapped gives the sea region around each sector. SeaName and GetName are plain array
 * lookups, so callers must pass an index inside the table. Both tables are built from named string
 * fields declared above them, and static initialization requires that order.
 */
using System.Collections.Generic;

namespace ProjectB
{
    public class SectorName
    {
        /// <summary>
        /// Every deserted slot in Names refers to this one field, so changing the text changes all
        /// of them at once.
        /// </summary>
        static readonly string DesertedName = "???";
        /// <summary>
        /// Shared text for the Names slots that are open sea.
        /// </summary>
        static readonly string WaterName = "Sea";

        /// <summary>
        /// One entry per sector, read at the same index as the map's section list; positions carry
        /// the meaning, so inserting or removing an entry shifts the name of every later sector.
        /// Some names, such as Eremot, appear at more than one position.
        /// </summary>
        static readonly string[] Names = new string[] 
        {
        "Phantos",
        "Spagenbur",
        DesertedName,
        "Tekzshi",
        "Si'peng",
        DesertedName,
        "Port Mura",
        "Antiya",
        DesertedName,
        DesertedName,
        "Gulch",
        "Jarmii",
        "Akri",
        "Aote",
        "City of Phantos",
        "Vortext",
        "Vanu'u",
        "Dari",
        "Utar",
        DesertedName,
        "Bo'ora",
        DesertedName,
        "Axparen",
        "Falldef",
        "Texur",
        "Syziem",
        "Plauion",
        "Paqaneuk Islet",
        "Eremot",
        "Gliet Village",
        "Murmur",
        "Shelter Rock",
        "Eremot",
        DesertedName,
        "Exparet",
        "Summer Island",
        "Espos",
        "Garhil",
        "Aldstar",
        DesertedName,
        "Nish",
        "Ao'o",
        "Wantur",
        "Juyamo",
        "Freckle Point",
        DesertedName,
        "Echo Island",
        "Prescar",
        "Iron Island",
        "Wandering Isle",
        DesertedName,
        "Hiota",
        "Brightwater",
        "Vwao",
        "Ecaro",
        DesertedName,
        "Cannonfall",
        "Willow",
        DesertedName,
        DesertedName,
        DesertedName,
        "Sorus Pass",
        "Ghost Rock",
        DesertedName,
        "Crosspar",
        "Eris Landing",
        "Birgua",
        DesertedName,
        DesertedName,
        DesertedName,
        DesertedName,
        "Ooia",
        DesertedName,
        "Turtle Isle",
        "Trimigos",
        "Bows Pass",
        "Roseshore",
        "Eiro",
        "Wells",
        DesertedName,
        "Hopestone",
        "Groun",
        DesertedName,
        "Draughtland",
        "Szeto",
        "Aqume",
        "Mram",
        "Naedi",
        "Baxe",
        "Vrau",
        "Jadeland",
        "Xinia",
        "Ujuia",
        DesertedName,
        "Yor",
        DesertedName,
        "Grey Water Islet",
        "Windy Rock",
        DesertedName,
        "Dirmoa",
        "Wixi",
        "Qire",
        WaterName,
        WaterName,
        WaterName,
        DesertedName,
        "Vixa",
        "Brayai",
        "Cuo",
        "Naquo",
        "Zithoth",
        "Mauyi",
        "Yusumau",
        "Tixor",
        "Rithi",
        DesertedName,
        "Eox",
        "Org",
        WaterName,
        "Mirnaghi",
        WaterName,
        WaterName,
        DesertedName,
        DesertedName,
        "Qway",
        "Grommar",
        "Fallow Hill",
        DesertedName,
        DesertedName,
        "Golden Islet",
        "Jirsk",
        "Droskome",
        "Kamari",
        "Squora",
        WaterName,
        WaterName,
        "Ehji",
        WaterName,
        "Lustua",
        DesertedName,
        DesertedName,
        "Aorga",
        DesertedName,
        "New Qaro",
        "Borotam",
        "Curia",
        DesertedName,
        "Nerith",
        "Xuna",
        "Morka",
        DesertedName,
        WaterName,
        WaterName,
        WaterName,
        "Zirmea",
        DesertedName,
        "Yammow",
        "Tirm",
        DesertedName,
        "Urva",
        "Ros Island",
        DesertedName,
        "Iamoyu",
        "Eiketa",
        DesertedName,
        DesertedName,        
        "Oo'ki",
        "Woxa",
        "Petul",
        "Qifa",
        "Hurm",
        "Ganes Landing",
        "Fox Isle",
        "Alsi",
        "Narose",
        "Varoin",
        DesertedName,
        "Salamanders Landing",
        "Dusk Isle",
        "Tomb Rock",
        "Opal Island",
        "Barrier Island",
        DesertedName,
        "Erioro",
        "Aegona",
        "Jortandar",
        "Szefini",
        DesertedName,
        DesertedName,
        "Lizaq",
        "Retax",
        "Cirros",
        DesertedName,
        "Fot",
        "Erols Retreat",
        "Woroz",
        "Aes",
        "Iaz",
        "Yunva",
        "Twin Rivers",
        "Psalm Isle",
        "Ziwer",
        "Old Qaro",
        DesertedName,
        DesertedName,
        "Xo'u",
        "Loriam",
        "Kazi",
        "Haluhalu",
        "Docerae",
        "Low Rock",
        "Uine",
        DesertedName,
        "Ciglich",
        "Pehrspace",
        DesertedName,
        DesertedName,
        DesertedName,
        "Alog",
        DesertedName,
        "Songbird",
        "Korizi",
        "Poriyi",
        "Wul",
        DesertedName,
        "Gewa Islet",
        "Lan",
        DesertedName,
        "O'ani",
        "Iar",
        "Dertan",
        "Kyohap",
        "Old Eremot",
        "Qani",
        "Nircoe",
        "Mjor",
        "Jorisy",
        "Zaor",
        DesertedName,
        DesertedName,
        "Vortex",
        "Old Mirnaghi",
        "Xep",
        "Crau",
        "Sario",
        "Qien",
        DesertedName,
        DesertedName,
        "Marilth",
        "Corors Grotto",
        "Sorrow Sands",
        "Wiywol",
        "Farow",
        "Pahthe",
        DesertedName,
        "Vortex Look"
        };

        /// <summary>
        /// Static readonly fields are initialised in declaration order, so these must stay above
        /// SeaNamesMapped; if moved below it, the table would be filled with nulls.
        /// </summary>
        public static readonly string Center     = "The Drowning Strait";
        public static readonly string iiii       = "Unknown Sea";
        public static readonly string Shif       = "Shifting Sea";
        public static readonly string Drow       = "Center Sea";
        public static readonly string Lost       = "Last Sea";
        public static readonly string Oute       = "Outer Sea";
        public static readonly string Crim       = "Crimson Sea";
        public static readonly string Cres       = "Crescent Sea";
        public static readonly string BorE       = "Eastsea Wall";
        public static readonly string BorW       = "Westsea Wall";
        public static readonly string Circ       = "Machair Sea";
        public static readonly string Wbri       = "Westsea Pass";
        public static readonly string Ebri       = "Eastsea Pass";
        public static readonly string Copp       = "Pounamu Sea";
        public static readonly string Snak       = "Serpents River";
        public static readonly string Wash       = "Brocade Sea";
        public static readonly string Shim       = "Scale Sea";

        public static readonly string Sorw       = "Sea Of Sorrow";
        public static readonly string Lovr       = "Lovers Sea";
        public static readonly string Sage       = "Sage Sea";
        public static readonly string Pale       = "The Pale";
        public static readonly string Drag       = "The Draught";
        
    


        /// <summary>
        /// One sea name per sector in the same row-major order as the map; runs of the same field
        /// form regions, e.g. the first two entries both read Last Sea through Lost, and the next
        /// two read Lovers Sea through Lovr.
        /// </summary>
        public static readonly string[] SeaNamesMapped = new string[]
        {
           Lost,   Lost,   Lovr,   Lovr,   Pale,   Pale,   Circ,   Circ,   Circ,   Circ,   Shim,   Sage,   Sage,   Shim,   Lost,   Lost,   Lost,   Lost,   Wash,   Wash,   Pale,   Pale,   Copp,   Circ,   Circ,   Circ,   Shim,   Shim,   Shim,   Shim,   Lost,   Lost,   Wash,   Wash,   Wash,   Wash,   Copp,   Copp,   Copp,   Shim,   Shim,   Shim,   Shim,   Shim,   Shim,   Shim,   Shim,   Shim,   Wash,   Wash,   Wash,   Wash,   Copp,   Copp,   Copp,   Copp,   Shim,   Shim,   Shim,   BorE,   BorE,   Shim,   Shim,   Wash,   Wash,   Wash,   Wash,   Copp,   Copp,   Crim,   Crim,   Crim,   Crim,   Shim,   BorE,   BorE,   BorE,   Shim,   Shim,   Wash,   Wash,   Wash,   Copp,   Copp,   Crim,   Crim,   Crim,   Crim,   Crim,   BorE,   BorE,   BorE,   Shim,   Shim,   Shim,   Shim,   Oute,   Oute,   Copp,   Copp,   Crim,   Crim,   Shif,   Shif,   Shif,   Shif,   BorE,   Sorw,   Sorw,   Shim,   Oute,   Oute,   Oute,   Oute,   Ebri,   Ebri,   Crim,   Crim,   Shif,   Shif,   Shif,   Shif,   Cres,   Cres,   Wbri,   Wbri,   Oute,   Oute,   Oute,   Oute,   Ebri,   Ebri,   Crim,   Crim,   Shif,   Shif,   Shif,   Shif,   Cres,   Cres,   Wbri,   Wbri,   Oute,   Oute,   Oute,   Oute,   Drag,   Drag,   Drag,   BorW,   Shif,   Shif,   Shif,   Shif,   Cres,   Cres,   Snak,   Snak,   Oute,   Oute,   Snak,   Snak,   Snak,   Drag,   BorW,   BorW,   BorW,   Cres,   Cres,   Cres,   Cres,   Cres,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   BorW,   BorW,   BorW,   Snak,   Cres,   Cres,   Cres,   Cres,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   BorW,   BorW,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Sage,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Snak,   Sage,   Sage,   Sage,   Sage,   Lost,   Lost,   Pale,   Pale,   Snak,   Snak,   Snak,   Circ,   Circ,   Sage,   Sage,   Sage,   Sage,   Sage,   Lost,   Lost,   Lost,   Lost,   Pale,   Pale,   Pale,   Pale,   Circ,   Circ,   Circ,   Circ,   Sage,   Sage,   Sage,   Sage,   Lost,   Lost
        };

        /// <summary>
        /// An index outside the table throws IndexOutOfRangeException instead of returning a
        /// fallback name.
        /// </summary>
        public static string SeaName(int sectorIdx)
        {
            return SeaNamesMapped[sectorIdx];
        }

        /// <summary>
        /// Calls to this method are left out of builds where the DEBUG symbol is not defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void TestNames(List<SectionType> map)
        {
            // Reads Names at every map position, so in debug builds a map longer than Names throws
            // IndexOutOfRangeException here.
            for (int i = 0; i < map.Count; ++i)
            {
                SectionType secType = map[i];
                string name = Names[i];
            }
        }

        /// <summary>
        /// The index must lie inside Names; the result may be the shared deserted or water text
        /// rather than a place name.
        /// </summary>
        public static string GetName(int index, SectionType secType)
        {
            string ret = Names[index];
            return ret;
        }
    }
}
