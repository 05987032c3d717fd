using System;
using epswebapp.Models;

namespace epswebapp.ViewModels.Home
{
    public class NetChartDetailsItem
    {
        public DateTime IncDateTime { get; set; }
        public string InfectedFile { get; set; }
        public string Module { get; set; }
        public string AttackName { get; set; }
        public string ActionTaken { get; set; }
        public int AttackTypeId { get; set; }
        public int ChartType { get; set; }
        public Client Client { get; set; }
    }
}
