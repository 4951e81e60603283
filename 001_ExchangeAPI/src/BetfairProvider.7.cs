using Betfair_API_NG;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using RestSharp;
using BetFilter = ExchangeAPI.Data.BetFilter;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
    }
}
