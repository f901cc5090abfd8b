/*
 * Holds a list of domain groups that starts empty rather than null.
 */
using System.Collections.Generic;

namespace qualetro.data {
    public class AccountData {
        public List<DomainGroup> DomainGroupList { get; set; } = new List<DomainGroup>();
    }
}
