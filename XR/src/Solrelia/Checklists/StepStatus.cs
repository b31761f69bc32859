/*
 * Step status as a traffic-light colour, 0 to 2, with Undefined as 3.
 */
namespace Solrelia.Checklists
{
    public enum StepStatus
    {
        Red = 0,
        Orange = 1,
        Green = 2,
        Undefined = 3
    }

}
