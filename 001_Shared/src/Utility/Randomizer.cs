namespace Shared.Utility;

public static class Randomizer
{
    // Fisher-Yates shuffle
    public static void Randomize<T>(T[] items)
    {
        // A new Random for each call. The shuffle is done in place, and arrays of length 0 or 1
        // are left unchanged.
        var random = new Random();
        int n = items.Length;
        while (n > 1)
        {
            n--;
            // swap item at index n with a randomly chosen item from index 0..n (inclusive)
            int k = random.Next(n + 1);
            T value = items[k];
            items[k] = items[n];
            items[n] = value;
        }
    }
}
