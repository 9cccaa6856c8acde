using System;

namespace Fixture;

/// <summary>The type the worker tests read from this test assembly.</summary>
public abstract class Sample : IComparable<int[]> {
    public int count;

    public string Label { get; set; } = "";

    public int Add(int a, int b) => a + b * 3;

    public int Twice(int x) => x * 2;

    public long Twice(long x) => x * 2;

    public abstract void NoBody();

    int IComparable<int[]>.CompareTo(int[]? other) => count;
}
