/*
 * Plays the fixed set of exam prompt sounds through AudioService, picking the clip from the event
 * type. Prewarm hands every clip in All to AudioService.Prewarm on a background task, so pages can
 * preload the sounds without waiting.
 */
using System.Threading.Tasks;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 考试提示音（对标 d 版 voice.js 的 VOICE_URLS）。
    /// 签到/签退/人脸核验/准备拍照/拍照失败提示音；不能让语音失败影响主流程。
    /// </summary>
    public static class VoicePlayer
    {
        private const string Base = "https://assets.example/trainapi-assets/audio/";

        public static readonly string SignInSuc = Base + "signInSuc.mp3";
        public static readonly string SignInFail = Base + "signInFail.mp3";
        public static readonly string SignOutSuc = Base + "signOutSuc.mp3";
        public static readonly string SignOutFail = Base + "signOutFail.mp3";
        public static readonly string Prepare = Base + "gc.mp3";
        public static readonly string FaceOk = Base + "faceOk.mp3";
        public static readonly string FaceFail = Base + "faceFail.mp3";
        public static readonly string OpenShotFail = Base + "openShotFail.mp3";

        /// <summary>
        /// Lists every clip Prewarm preloads; a new clip must also be added here to be preloaded.
        /// </summary>
        private static readonly string[] All = { SignInSuc, SignInFail, SignOutSuc, SignOutFail, Prepare, FaceOk, FaceFail, OpenShotFail };

        public static void PlayPrepare()
        {
            AudioService.Play(Prepare);
        }

        public static void PlayCaptureFail()
        {
            AudioService.Play(OpenShotFail);
        }

        public static void PlaySuccess(int eventType)
        {
            // Event type 2 is sign-out, 1 is sign-in, and any other value plays the face-check
            // clip; PlayFail uses the same mapping.
            AudioService.Play(eventType == 2 ? SignOutSuc : eventType == 1 ? SignInSuc : FaceOk);
        }

        public static void PlayFail(int eventType)
        {
            AudioService.Play(eventType == 2 ? SignOutFail : eventType == 1 ? SignInFail : FaceFail);
        }

        /// <summary>预下载全部音频到内存（答案页加载时调用，对标 d 版 voice.prewarm）</summary>
        public static void Prewarm()
        {
            // Returns immediately, and the clips are handed to AudioService one after another on a
            // single pool thread.
            _ = Task.Run(() =>
            {
                foreach (var u in All) AudioService.Prewarm(u);
            });
        }
    }
}
