using System;

namespace DecipheringMaster.Decryption
{
    /// <summary>生成 6 位 A–Z 字母密码；简单模式只用字母池中的字母。</summary>
    public sealed class LetterPasswordGenerator
    {
        private const int Length = 6;

        private readonly Random _random;

        public LetterPasswordGenerator(Random random)
        {
            _random = random ?? throw new ArgumentNullException(nameof(random));
        }

        public string Next(bool easyMode, string easyPool)
        {
            var letters = new char[Length];
            for (int i = 0; i < Length; i++)
            {
                letters[i] = easyMode && !string.IsNullOrEmpty(easyPool)
                    ? char.ToUpperInvariant(easyPool[_random.Next(easyPool.Length)])
                    : RandomLetter(_random);
            }

            return new string(letters);
        }

        public static char RandomLetter(Random random)
        {
            return (char)('A' + random.Next(26));
        }

        /// <summary>A–Z 中除 correct 以外的随机字母。</summary>
        public static char RandomWrongLetter(Random random, char correct)
        {
            char letter = (char)('A' + random.Next(25));
            return letter >= char.ToUpperInvariant(correct) ? (char)(letter + 1) : letter;
        }
    }
}
