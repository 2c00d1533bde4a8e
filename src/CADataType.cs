namespace AspenTech.ColumnAnalysis.UserInterfaces.CADataType
{
    /// <summary>
    /// One tray's geometry input: the integer, real and array-integer parameters of the engine's
    /// geometry routine.
    /// </summary>
    public class TrayGeometryInputData
    {
        public int[] IntInput { get; set; }
        public double[] RealInput { get; set; }
        public int[] ArrayInt { get; set; }
    }

    /// <summary>
    /// One tray's 25 geometry values. The array exists from construction, so the engine's output
    /// can be copied straight into it.
    /// </summary>
    public class GeometryResultsData
    {
        public double[] GeometryRealValues { get; set; } = new double[25];
    }

    /// <summary>
    /// The geometry of a single tray, as GetTrayGeometry fills it.
    /// </summary>
    public class CABalancedData : GeometryResultsData
    {
    }
}
