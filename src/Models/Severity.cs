/*
 * Ranked in declaration order; the scanner compares levels with >=.
 */
namespace SiegeChecker.Models;

public enum Severity { Clean, Info, Low, Medium, High, Critical }
