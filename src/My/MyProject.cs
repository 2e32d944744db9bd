namespace SmartDecoder.My
{
    internal static class MyProject
    {
        internal static class Forms
        {
            private static SmartDecoder.Form1 m_Form1;

            //The form's default instance, made anew when there is none or the last was disposed.
            public static SmartDecoder.Form1 Form1 {
                get {
                    if (m_Form1 == null || m_Form1.IsDisposed)
                        m_Form1 = new SmartDecoder.Form1();
                    return m_Form1;
                }
            }
        }
    }
}
