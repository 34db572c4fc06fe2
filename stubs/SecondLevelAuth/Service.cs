// Stand-in for the client of the second-level authentication (OTP token) server, which cannot be had here.
// It does that server's work itself: HOTP tokens (RFC 4226, 6 digits), each keyed by its user id,
// with each token's counter kept in memory.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SecondLevelAuth {
    public class Service {
        private const int AUTH_WINDOW = 3;
        private const int SYNC_WINDOW = 100;
        private readonly Dictionary<string, long> counters = new Dictionary<string, long>();

        // Accepts an OTP among the next few counter values and moves past it.
        public bool Authenticate(string tokenId, string otp) {
            return Check(tokenId, otp, null, AUTH_WINDOW);
        }

        // Accepts two consecutive OTPs within a wider window and moves past them.
        public bool Synchronize(string tokenId, string otp, string nextOtp) {
            return Check(tokenId, otp, nextOtp, SYNC_WINDOW);
        }

        private bool Check(string tokenId, string otp, string nextOtp, int window) {
            lock (counters) {
                long counter;
                counters.TryGetValue(tokenId, out counter);
                for (long c = counter; c < counter + window; c++) {
                    if (Hotp(tokenId, c) == otp && (nextOtp == null || Hotp(tokenId, c + 1) == nextOtp)) {
                        counters[tokenId] = nextOtp == null ? c + 1 : c + 2;
                        return true;
                    }
                }
                return false;
            }
        }

        public static string Hotp(string key, long counter) {
            byte[] message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(message);
            }
            byte[] hash;
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key))) {
                hash = hmac.ComputeHash(message);
            }
            int offset = hash[hash.Length - 1] & 0xf;
            int binary = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return (binary % 1000000).ToString("D6");
        }
    }
}
