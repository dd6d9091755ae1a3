using ObdaLio.Dependent;

namespace ObdaLio.Dependent
{
}
