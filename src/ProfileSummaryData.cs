/*
 * Groups profile fields: gid, photo and action URLs, a nested GooseData, lang and requestCnt.
 */
namespace RunWatch
{
    public class ProfileSummaryData
    {
        public int gid;
        public string photoUrl;
        public string showPhotoUrl;
        public string gotoUserActionUrl;
        public GooseData goose;
        public string lang;
        public int requestCnt;
    }
}
