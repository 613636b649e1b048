using LibreHardwareMonitor.Hardware;

/// <summary>Обходит иерархию LibreHardwareMonitor (посетитель IVisitor) и обновляет каждое устройство.</summary>
sealed class LhmVisitor : IVisitor
{
    public void VisitComputer(IComputer c) => c.Traverse(this);
    /// <summary>
    /// Update is needed before sensors report values; sub-hardware is visited recursively, and
    /// sensors themselves need no visit.
    /// </summary>
    public void VisitHardware(IHardware h) { h.Update(); foreach (var s in h.SubHardware) s.Accept(this); }
    public void VisitSensor(ISensor s) { }
    public void VisitParameter(IParameter p) { }
}
