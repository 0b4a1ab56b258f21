/*
 * Plain record of one lesson entry: name, path and type strings.
 */
namespace TorneLio
{
    public class LessonItem
    {
        public string name;
        public string path;
        public string type;
    }
}
