namespace ObdaLio.Basic
{
}
