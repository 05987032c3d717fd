/*
 * Holds a group's id, name and parent group id, and the id and name of its assigned policy.
 */
using epswebapp.Resources;
using System.Web;

namespace epswebapp.Models
{
    public class Group
    {
        public int GroupId { get; set; }
        public string Name { get; set; }

        public int ParentGroupId { get; set; }

        public int PolicyId { get; set; }

        public string PolicyName { get; set; }

    }
}
