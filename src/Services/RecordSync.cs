/*
 * Sends one answer record to the server per call without making the caller wait. When a user is
 * logged in, it snapshots the question id, the joined answer indexes and a millisecond timestamp
 * on the calling thread. It then posts them from a Task.Run task whose errors are discarded, with
 * no retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TheoryDesktop.Models;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 做题记录同步（fire-and-forget）
    /// 每答一题调用一次，背景异步把记录 POST 到 /saveAnswerRecord
    /// </summary>
    public static class RecordSync
    {
        /// <summary>
        /// 上传一条答题记录（fire-and-forget）
        /// </summary>
        /// <param name="q">当前题目</param>
        /// <param name="isCorrect">是否答对</param>
        /// <param name="selectedAnswers">用户选择的选项索引列表</param>
        /// <param name="carModel">当前车型（如 A1C1），用于后端统计分类</param>
        /// <param name="subject">科目（1 = 科目一理论）</param>
        public static void SyncAnswer(QuestionItem q, bool isCorrect, List<int> selectedAnswers, string carModel, int subject)
        {
            // Anonymous sessions and null questions send nothing.
            if (!SessionService.IsLoggedIn || q == null) return;

            var qId = q.Id;
            // Joined now so later edits to the list do not affect the record; e.g. [0, 2] becomes
            // "0,2", and null becomes "".
            var userAns = selectedAnswers != null ? string.Join(",", selectedAnswers) : "";
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // The task is not awaited or stored; a failed post is silently lost.
            Task.Run(async () =>
            {
                try
                {
                    await ApiClient.PostAsync("/saveAnswerRecord", new
                    {
                        questionId = qId,
                        isRight = isCorrect,
                        userAnswer = userAns,
                        timestamp = ts,
                        trainType = carModel,
                        kemu = subject
                    });
                }
                catch { /* fire-and-forget，不阻塞主流程 */ }
            });
        }
    }
}
