namespace ObdaLio.Dependent
{	
}
