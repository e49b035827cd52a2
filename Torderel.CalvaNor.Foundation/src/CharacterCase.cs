/*
 * Names the two letter cases, lower as zero and upper as one.
 */
namespace Torderel.CalvaNor.Foundation;

public enum CharacterCase
{
    Lower = 0,
    Upper = 1
}
