namespace Velretra.Model
{
    /// <summary>
    /// 画像を示すURLと、その追跡用のトークンを保存するクラス。
    /// </summary>
    /// <remarks>
    /// なぜこういうクラスを用意するかというと、追跡用トークンは、ブラウザで開く場合には必要となりますが、クリップボードにコピーした場合や、テキストにして別に保存したい場合には不要なためです。
    /// </remarks>
    public class ImageURL
    {
        /// <summary>
        /// 画像へのリンクを取得します。
        /// </summary>
        public string URLForBrowser
        {
            get
            {
                // A null, empty or whitespace-only token adds no query, so the browser URL then
                // equals URLForClipboard.
                if (string.IsNullOrWhiteSpace(_token))
                {
                    return _velretraUrl;
                }
                // The token goes after "?token=" as given, e.g. "a/b.png" with "t1" gives
                // "a/b.png?token=t1".
                return _velretraUrl + "?token=" + _token;
            }
        }

        /// <summary>
        /// クリップボードに保存可能な、画像へのリンクを取得します。
        /// </summary>
        public string URLForClipboard
        {
            get
            {
                // The token is never included here, even when one was given.
                return _velretraUrl;
            }
        }

        private readonly string _velretraUrl;
        private readonly string _token;

        /// <summary>
        /// 画像を示すURLと追跡用のトークンによって<see cref="ImageURL"/>クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="velretraUrl">
        /// 画像を示すURLです。
        /// </param>
        /// <param name="token">
        /// 追跡用のトークンです。
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// URL文字列が<see langword="null"/>です。
        /// </exception>
        public ImageURL(string velretraUrl, string token)
        {
            // Only the URL is required. A null token is accepted and means no tracking.
            if (velretraUrl == null)
            {
                throw new System.ArgumentNullException("velretraUrl");
            }

            _velretraUrl = velretraUrl;
            _token = token;
        }

        /// <summary>
        /// 指定された<see cref="System.Object"/>が現在の<see cref="ImageURL"/>と等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の<see cref="ImageURL"/>と比較する<see cref="System.Object"/>です。</param>
        /// <returns>指定された<see cref="System.Object"/>が現在の <see cref="ImageURL"/>と等しい場合は<see langword="true"/>。それ以外の場合は<see langword="false"/>です。</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ImageURL imageUrl = obj as ImageURL;
            if (imageUrl == null)
            {
                return false;
            }

            // Tokens compare exactly, so a null token and a whitespace token are unequal even
            // though both give the same browser URL.
            return _velretraUrl == imageUrl._velretraUrl &&
                _token == imageUrl._token;
        }

        /// <summary>
        /// ハッシュ関数として機能します。<see cref="ImageURL"/>などのハッシュ アルゴリズムまたはハッシュ テーブルを使用するデータ構造に適しています。
        /// </summary>
        /// <returns>このインスタンスのハッシュコードです。</returns>
        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal instances hash alike.
            return (_velretraUrl == null ? 0 : _velretraUrl.GetHashCode()) ^
                (_token == null ? 0 : _token.GetHashCode());
        }
    }
}
