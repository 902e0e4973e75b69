/*
 * Supplies a fixed list of Indian states and union territories with their two-digit GST state
 * codes for pick lists. StatesMaster builds the list once and exposes it sorted by name, and each
 * item prints as its name with the code in brackets.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanleRen.Core.Models
{
    public class StateItem
    {
        /// <summary>
        /// The code stays as text, so leading zeros such as "01" are kept.
        /// </summary>
        public string StateCode { get; set; } = string.Empty;
        public string StateName { get; set; } = string.Empty;
        /// <summary>
        /// For example, the Goa entry yields "Goa (30)".
        /// </summary>
        public string DisplayName => StateName + " (" + StateCode + ")";
        /// <summary>
        /// Returning DisplayName lets list controls and string formatting that call ToString show
        /// the name together with its code.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Being static, the list is shared by the whole program and needs no instance.
    /// </summary>
    public static class StatesMaster
    {
        /// <summary>
        /// Kept in code order, which is not strictly numeric (37 sits between 27 and 29). AllStates
        /// sorts a copy by StateName using the current culture's string comparison and is built
        /// only once, so every caller gets the same List instance and any change to it is seen by
        /// all.
        /// </summary>
        private static readonly List<StateItem> _rawStates = new List<StateItem>
        {
            new StateItem { StateCode = "01", StateName = "Jammu & Kashmir" },
            new StateItem { StateCode = "02", StateName = "Himachal Pradesh" },
            new StateItem { StateCode = "03", StateName = "Punjab" },
            new StateItem { StateCode = "04", StateName = "Chandigarh" },
            new StateItem { StateCode = "05", StateName = "Uttarakhand" },
            new StateItem { StateCode = "06", StateName = "Haryana" },
            new StateItem { StateCode = "07", StateName = "Delhi" },
            new StateItem { StateCode = "08", StateName = "Rajasthan" },
            new StateItem { StateCode = "09", StateName = "Uttar Pradesh" },
            new StateItem { StateCode = "10", StateName = "Bihar" },
            new StateItem { StateCode = "11", StateName = "Sikkim" },
            new StateItem { StateCode = "12", StateName = "Arunachal Pradesh" },
            new StateItem { StateCode = "13", StateName = "Nagaland" },
            new StateItem { StateCode = "14", StateName = "Manipur" },
            new StateItem { StateCode = "15", StateName = "Mizoram" },
            new StateItem { StateCode = "16", StateName = "Tripura" },
            new StateItem { StateCode = "17", StateName = "Meghalaya" },
            new StateItem { StateCode = "18", StateName = "Assam" },
            new StateItem { StateCode = "19", StateName = "West Bengal" },
            new StateItem { StateCode = "20", StateName = "Jharkhand" },
            new StateItem { StateCode = "21", StateName = "Odisha" },
            new StateItem { StateCode = "22", StateName = "Chhattisgarh" },
            new StateItem { StateCode = "23", StateName = "Madhya Pradesh" },
            new StateItem { StateCode = "24", StateName = "Gujarat" },
            new StateItem { StateCode = "26", StateName = "Dadra & Nagar Haveli and Daman & Diu" },
            new StateItem { StateCode = "27", StateName = "Maharashtra" },
            new StateItem { StateCode = "37", StateName = "Andhra Pradesh" },
            new StateItem { StateCode = "29", StateName = "Karnataka" },
            new StateItem { StateCode = "30", StateName = "Goa" },
            new StateItem { StateCode = "31", StateName = "Lakshadweep" },
            new StateItem { StateCode = "32", StateName = "Kerala" },
            new StateItem { StateCode = "33", StateName = "Tamil Nadu" },
            new StateItem { StateCode = "34", StateName = "Puducherry" },
            new StateItem { StateCode = "35", StateName = "Andaman & Nicobar Islands" },
            new StateItem { StateCode = "36", StateName = "Telangana" },
            new StateItem { StateCode = "38", StateName = "Ladakh" }
        };

        // Sorted A-Z by StateName
        public static List<StateItem> AllStates { get; } = _rawStates.OrderBy(x => x.StateName).ToList();
    }
}
