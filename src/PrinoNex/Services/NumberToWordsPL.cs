namespace PrinoNex;

/// <summary>
/// Kwota słownie, jak na fakturze: złote słowami, grosze jako ułamek, np. 328.50 daje
/// "trzysta dwadzieścia osiem 50/100". Walutę dopisuje wywołujący.
/// </summary>
public static class NumberToWordsPL
{
    private static readonly string[] Jednosci = { "", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć" };
    private static readonly string[] Nastki = { "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście", "piętnaście", "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście" };
    private static readonly string[] Dziesiatki = { "", "", "dwadzieścia", "trzydzieści", "czterdzieści", "pięćdziesiąt", "sześćdziesiąt", "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt" };
    private static readonly string[] Setki = { "", "sto", "dwieście", "trzysta", "czterysta", "pięćset", "sześćset", "siedemset", "osiemset", "dziewięćset" };

    // Forms for 1, for 2-4 (not 12-14) and for the rest, per group of thousands.
    private static readonly string[][] Rzedy =
    {
        new[] { "", "", "" },
        new[] { "tysiąc", "tysiące", "tysięcy" },
        new[] { "milion", "miliony", "milionów" },
        new[] { "miliard", "miliardy", "miliardów" },
        new[] { "bilion", "biliony", "bilionów" },
    };

    public static string Convert(decimal amount)
    {
        // The sign is dropped and the amount rounded to grosze before splitting, so 1.995 becomes
        // 2.00 and reads "dwa 00/100".
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long zlote = (long)Math.Truncate(amount);
        // After rounding, the fraction times 100 is a whole number, so the cast loses nothing.
        int grosze = (int)((amount - zlote) * 100);
        return $"{Slownie(zlote)} {grosze:00}/100";
    }

    private static string Slownie(long liczba)
    {
        if (liczba == 0) return "zero";

        var grupy = new List<string>();
        // Groups of three digits are taken from the right: rzad 0 is units, 1 thousands and so on.
        // Rzedy covers rzad 0 to 4, that is values below 10^15.
        for (int rzad = 0; liczba > 0; rzad++, liczba /= 1000)
        {
            int trojka = (int)(liczba % 1000);
            // An empty group adds no words, so 1000005 reads "jeden milion pięć", not "zero
            // tysięcy".
            if (trojka == 0) continue;

            int setki = trojka / 100, dziesiatki = trojka / 10 % 10, jednosci = trojka % 10;
            var slowa = new List<string> { Setki[setki] };
            // For 10 to 19 one word from Nastki stands for both the tens and the units.
            if (dziesiatki == 1)
            {
                slowa.Add(Nastki[jednosci]);
            }
            else
            {
                slowa.Add(Dziesiatki[dziesiatki]);
                // "tysiąc", not "jeden tysiąc".
                if (!(rzad > 0 && trojka == 1)) slowa.Add(Jednosci[jednosci]);
            }

            if (rzad > 0)
            {
                var formy = Rzedy[rzad];
                // For example, 1000 gives "tysiąc", 22000 "dwadzieścia dwa tysiące", 12000
                // "dwanaście tysięcy" and 21000 "dwadzieścia jeden tysięcy".
                slowa.Add(trojka == 1 ? formy[0]
                    : dziesiatki != 1 && jednosci is >= 2 and <= 4 ? formy[1]
                    : formy[2]);
            }

            // Groups come from low to high, so each goes in front. The empty table entries are
            // filtered out so no double spaces appear.
            grupy.Insert(0, string.Join(" ", slowa.Where(s => s.Length > 0)));
        }

        return string.Join(" ", grupy);
    }
}
