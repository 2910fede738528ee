/*
 * Hashes a seed string and repetition into a 64-bit state, then steps it with xorshift to yield
 * repeatable doubles in [0, 1).
 */
namespace ElleLix.Drills;

public sealed class DeterministicRandom
{
    private ulong _state;

    public DeterministicRandom(string seed, int repetition)
    {
        var hash = 14695981039346656037UL;
        foreach (var character in seed)
        {
            hash ^= character;
            hash *= 1099511628211UL;
        }

        hash ^= (ulong)(repetition + 1) * 2654435761UL;
        // A zero state would make every xorshift step return zero forever.
        _state = hash == 0 ? 1 : hash;
    }

    public double NextDouble()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        var value = _state * 2685821657736338717UL;
        return (value >> 11) / 9007199254740992.0;
    }
}
