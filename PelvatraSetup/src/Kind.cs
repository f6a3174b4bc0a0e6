/*
 * Declares four named values with no members or behavior.
 */
namespace PelvatraSetup
{
    internal enum Kind { Fresh, Update, Same, Newer }
}
