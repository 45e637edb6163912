using System;

namespace TorsaZa.Common.Models
{
    public class AuthenicationToken
    {
        public DateTime ExpiryDate { get; set; }
    }
}
