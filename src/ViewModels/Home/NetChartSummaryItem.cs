namespace epswebapp.ViewModels.Home
{
    public class NetChartSummaryItem
    {
        public string AttackName { get; set; }
        public int AttackTypeId { get; set; }
        public int ChartTypeId { get; set; }
        public int MachinesInfected { get; set; }
    }
}
