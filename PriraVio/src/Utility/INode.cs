/*
 * Declares a node with start, end and total costs, and a comparison with another node.
 */
namespace PriraVio.Utility
{
    public interface INode
    {
        float Total_cost { get; }
        float Start_cost { get; }
        float End_cost { get; }
        bool Compare(INode node);
    }
}
