/*
 * Tests whether an address lies between two inclusive bounds by comparing its bytes from most to
 * least significant. Only the lower bound's address family is kept, and an address of any other
 * family is out of range.
 */
using System.Net;
using System.Net.Sockets;

namespace CALTADEX.Service.Utilities.Helpers {
    public class IPAddressRange {

        private readonly AddressFamily _addressFamily;
        private readonly byte[] _lowerBytes;
        private readonly byte[] _upperBytes;

        public IPAddressRange(IPAddress lowerInclusive, IPAddress upperInclusive) {
            this._addressFamily = lowerInclusive.AddressFamily;
            this._lowerBytes = lowerInclusive.GetAddressBytes();
            this._upperBytes = upperInclusive.GetAddressBytes();
        }

        public bool IsInRange(IPAddress address) {
            if (address.AddressFamily != _addressFamily) {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();

            bool lowerBoundary = true, upperBoundary = true;

            // The loop ends early once both flags are false, because the address is already
            // strictly inside both bounds.
            for (int i = 0; i < this._lowerBytes.Length &&
                (lowerBoundary || upperBoundary); i++) {
                if ((lowerBoundary && addressBytes[i] < _lowerBytes[i]) ||
                    (upperBoundary && addressBytes[i] > _upperBytes[i])) {
                    return false;
                }

                lowerBoundary &= addressBytes[i] == _lowerBytes[i];
                upperBoundary &= addressBytes[i] == _upperBytes[i];
            }

            return true;
        }
    }
}
