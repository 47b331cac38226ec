/*
 * Turns a token count into cost at a fixed rate per thousand tokens: 2,000 tokens at multiplier 1
 * gives 2 × 0.0005 = 0.001.
 */
namespace Tiny.AI.Services;

public static class CostCalculator
{
    private const decimal CostPer1KTokens = 0.0005m;

    /// <summary>
    /// Calculates estimated cost based on token usage.
    /// </summary>
    public static decimal Calculate(int totalTokens, decimal multiplier = 1.0m)
    {
        return (totalTokens / 1000m) * CostPer1KTokens * multiplier;
    }
}
