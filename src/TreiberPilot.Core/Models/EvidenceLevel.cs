/*
 * Three evidence levels; Fact is zero, so a value that was never set reads as a fact.
 */
namespace TreiberPilot.Core.Models;

public enum EvidenceLevel
{
    Fact = 0,
    Indication = 1,
    Assumption = 2,
}
