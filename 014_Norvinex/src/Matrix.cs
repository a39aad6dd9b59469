/*
 * Scores each row of a jagged table of ushort codes against an input code sequence and returns up
 * to 30 best-scoring rows as ResultInfo entries, each tagged with the caller's class id and the
 * row index. FindMatches combines how many input codes occur in a row with how many adjacent input
 * pairs also appear adjacent in it. FindNgramMatches instead counts exact windows of a given
 * length, comparing each window through CountSequenceMatch. Rows with no match are skipped, and
 * the table is set once in the constructor and only read afterwards.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;

namespace Norvinex
{
    class Matrix
    {
        /// <summary>
        /// A null table makes RowCount 0, so both searches then return empty arrays.
        /// </summary>
        ushort[][] rows = null;
        public Matrix(ushort[][] rows)
        {
            this.rows = rows;
        }

        public int RowCount
        {
            get
            {
                return rows == null ? 0 : rows.Length;
            }
        }

        internal ResultInfo[] FindMatches(int classId, ushort[] inputDataCode)
        {
            // An empty input returns an empty array before any row is scanned.
            if (inputDataCode.Length == 0) return new ResultInfo[] { };

            List<ResultInfo> result = new List<ResultInfo>();
            for (int i = 0; i < RowCount; i++)
            {
                ushort[] row = rows[i];
                int sharedCount = 0;
                int pairCount = 0;
                int score;

                foreach (ushort code in inputDataCode)
                {
                    // Repeated input codes each count again, so duplicates in the input raise
                    // sharedCount.
                    if (row.Any(c => c == code))
                    {
                        sharedCount++;
                    }
                }
                if (sharedCount == 0)
                {
                    continue;
                }

                // For each adjacent input pair (j, j+1), the break lets pairCount rise at most
                // once, however often that pair recurs in the row; input [4,7,4,7] gives three
                // pairs, each counted at most once.
                for (int j = 0; j < inputDataCode.Length - 1; j++)
                {
                    for (int p = 0; p < row.Length - 1; p++)
                    {
                        if (inputDataCode[j] == row[p] && inputDataCode[j + 1] == row[p + 1])
                        {
                            pairCount++;
                            break;
                        }
                    }
                }

                score = sharedCount + (pairCount * 2);

                // Worked example: 3 shared codes and 1 matching pair give score 5; with a
                // row of length 10 and an input of length 4, the score is 5/10 * 5/4 = 0.625. The
                // score can exceed 1.
                float probability = (float)Math.Round((float)score / row.Length * ((float)score / inputDataCode.Length), 5);

                // classId is truncated to a byte, so values above 255 wrap.
                result.Add(new ResultInfo((byte)classId, i, probability));
            }

            // Ties in probability keep insertion order, because every entry in one call has the
            // same Class.
            return result.OrderByDescending(c => c.Probability).ThenBy(c => c.Class).Take(30).ToArray();
        }

        /// <summary>
        /// 行符号系列検索
        /// </summary>
        /// <param name="inputDataCode">距離計算符号列</param>
        internal ResultInfo[] FindNgramMatches(int classId, ushort[] inputDataCode, int sequenceLength)
        {
            if (inputDataCode.Length == 0) return new ResultInfo[] { };

            List<ResultInfo> result = new List<ResultInfo>();
            for (int i = 0; i < RowCount; i++)
            {
                ushort[] row = rows[i];
                int matchCount = 0;

                // Windows start at every index where sequenceLength codes still fit; for input
                // length 5 and sequenceLength 3, j runs 0 to 2. Every matching (j, p) combination
                // counts, so a window that recurs in the row adds once per occurrence.
                for (int j = 0; j < (inputDataCode.Length - (sequenceLength - 1)); j++)
                {
                    for (int p = 0; p < (row.Length - (sequenceLength - 1)); p++)
                    {
                        matchCount += CountSequenceMatch(inputDataCode, row, j, p, sequenceLength);
                    }
                }

                if (matchCount == 0)
                {
                    continue;
                }

                // The count is divided only by row length, not by input length; 2 matching windows
                // in a 10-code row give 0.2.
                float probability = (float)Math.Round((float)matchCount / row.Length, 5);
                result.Add(new ResultInfo((byte)classId, i, probability));
            }

            return result.OrderByDescending(c => c.Probability).ThenBy(c => c.Class).Take(30).ToArray();
        }

        /// <summary>
        /// Returns 1 when the sequenceLength codes starting at inputStart and rowStart are all
        /// equal, and 0 at the first mismatch; the callers' loop limits keep both ranges in bounds.
        /// </summary>
        int CountSequenceMatch(ushort[] input, ushort[] row, int inputStart, int rowStart, int sequenceLength)
        {
            for (int i = 0; i < sequenceLength; i++)
            {
                if (input[inputStart + i] != row[rowStart + i])
                {
                    return 0;
                }
            }

            return 1;
        }
    }
}
