namespace MileTo
{
}
