/*
 * Enums for secretary entry kind, status and row colour.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard.Secretary;

public enum SecretaryKind { Today, Tomorrow, Plan }
public enum SecretaryStatus { Open, Done, Removed }
public enum SecretaryRowColor { Red, Pink, Normal }
