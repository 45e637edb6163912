using System.Collections.Generic;
using System.Linq;

namespace TorsaZa.Common.Constants
{
    /// <summary>
    /// The policy result carried in an action's actionid: 0 when no policy decided it, then Permit
    /// and Deny, in the service's order.
    /// </summary>
    public class PolicyAction
    {
        public static readonly PolicyAction None = new PolicyAction(0, "None");
        public static readonly PolicyAction Permit = new PolicyAction(1, "Permit");
        public static readonly PolicyAction Deny = new PolicyAction(2, "Deny");

        private static readonly List<PolicyAction> _all = new List<PolicyAction> { None, Permit, Deny };

        public int Id { get; }
        public string Action { get; }
        public string Name { get; }

        private PolicyAction(int id, string action)
        {
            Id = id;
            Action = action;
            Name = action;
        }

        public static PolicyAction Find(int id) => _all.FirstOrDefault(a => a.Id == id);
    }
}
