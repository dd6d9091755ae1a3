namespace Utils.Num
{
    /// <summary>A function value y and its derivative dy at x.</summary>
    public delegate void RtsaveFunc(double x, out double y, out double dy);
}
