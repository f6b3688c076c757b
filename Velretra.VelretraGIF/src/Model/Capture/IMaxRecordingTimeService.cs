/*
 * Splits max recording time into an asynchronous fetch started at launch and a synchronous getter,
 * so callers read the most recently resolved value.
 */
using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture {
    public interface IMaxRecordingTimeService {
        /// <summary>
        /// アプリ起動時に呼び出し、CMのコンテンツ制限期間ステータスから、録画できる最大時間を解決する
        /// </summary>
        Task StartFetchingContractInfoIfNeeded();
        /// <summary>
        /// 計算された最大録画可能時間を返します
        /// 最後に開始した録画では使われず、次回の録画で適応されるので注意してください
        /// </summary>
        TimeSpan GetMaxRecordingTime();
    }
}
