using System;

namespace epswebapp.ViewModels.Api
{
    public class UpdateIdentity
    {
        public Guid updateID { get; set; }
        public int revisionNumber { get; set; }
    }
}
