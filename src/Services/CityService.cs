/*
 * Fetches the education city list from the server once and keeps it in a static cache; later calls
 * return the same list unless forceRefresh asks for a new fetch.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>城市列表（首次拉取后缓存，forceRefresh=true 时重新拉取）</summary>
    public static class CityService
    {
        private static List<CityInfo> _cities;

        public static async Task<List<CityInfo>> GetEduCityListAsync(bool forceRefresh)
        {
            // An empty list is cached too, so a response without an array is not retried until
            // forceRefresh; a thrown exception leaves the earlier cache in place.
            if (_cities != null && !forceRefresh) return _cities;
            var list = new List<CityInfo>();
            if (await ApiClient.GetAsync("/getEduCityList", null) is JArray arr)
            {
                foreach (var item in arr)
                {
                    // Missing fields become 0 or null rather than failing the whole list.
                    list.Add(new CityInfo
                    {
                        CityId = item["cityId"]?.Value<int>() ?? 0,
                        Name = item["name"]?.ToString(),
                        FirstLetter = item["firstLetter"]?.ToString()
                    });
                }
            }
            _cities = list;
            return list;
        }

        public class CityInfo
        {
            public int CityId { get; set; }
            public string Name { get; set; }
            public string FirstLetter { get; set; }
        }
    }
}
