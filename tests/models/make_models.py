#!/usr/bin/python3
"""Writes tiny stand-ins for the SAM 3 models and CLIP's vocabulary into this folder.

Run with Debian's python3 (packages python3-onnx, python3-numpy): /usr/bin/python3 make_models.py
The output is deterministic; the .onnx, vocab.json and merges.txt files are committed with it.

Despite the "-fp16" names (the app asks for those file names), the models are float32 inside.

The rule, for a 1x3x1008x1008 RGB image (values 0..1, row 0 = top) and a prompt:
- vision-encoder-fp16.onnx: images -> "redness" R - max(G,B) and "greenness" G - max(R,B),
  average-pooled 7x7 -> fpn_feat_0 1x2x144x144 (channel 0 red, 1 green), pooled again 2x2 ->
  fpn_feat_1 1x2x72x72 and fpn_feat_2 1x2x36x36; fpn_pos_2 1x2x36x36 is a constant x/y grid.
- text-encoder-fp16.onnx: input_ids, attention_mask int64 1x32 -> text_features float 1x32x4
  (a Gather in a 49408x4 embedding: dim 0 is 1 for the id of "red</w>", dim 1 is 1 for every
  vocabulary word; times the mask) and text_mask int64 1x32 (the attention mask as it came in).
- decoder-fp16.onnx: pred_masks float 1x200x288x288 and pred_logits float 1x200, where
  s = clamp(sum over unmasked tokens of feature 0, 0, 1)   (1 if the prompt has "red", else 0)
  pred_logits[0] = 8*s - 4   (+4 for "red", -4 otherwise); pred_logits[1] = -1; others -6.
  pred_masks[0] = 8*redness - 4, pred_masks[1] = 8*greenness - 4 (fpn_feat_0 upsampled 2x
  nearest: mask pixel (i,j) covers image pixels [3.5i, 3.5i+3.5) x [3.5j, 3.5j+3.5) of the
  1008 square), so +4 on pure red (resp. green), -4 on white, grey or black; others -10.
  fpn_feat_1, fpn_feat_2 and fpn_pos_2 are read with weight 0.
So prompt "red" keeps red areas; with select-all and a threshold below -1, green areas too;
in single-instance mode a prompt without "red" takes instance 1, the green areas.
vocab.json/merges.txt follow CLIP's form (ids: start 49406, end 49407, padding 0, and id 0 is
also "!" as in CLIP); words: red, green, people, person, car.
"""
import json
import os

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

HERE = os.path.dirname(os.path.abspath(__file__))
OPSET = 13
START, END, VOCAB_SIZE = 49406, 49407, 49408
SEQ, DIM = 32, 4
INSTANCES, MASK_RES, FEAT_RES = 200, 288, 144

# Merges in rank order (lower first); "g r" comes before "r e" so that "green" merges fully.
# As in CLIP, a word's last character carries "</w>", so merges that end a word carry it too.
MERGES = [
    "g r", "r e", "re d</w>", "e e", "gr ee", "gree n</w>",
    "p e", "o p", "l e</w>", "pe op", "peop le</w>",
    "o n</w>", "pe r", "s on</w>", "per son</w>",
    "c a", "ca r</w>",
]
WORDS = ["red", "green", "people", "person", "car"]


def make_vocab():
    """CLIP's layout: "!" is 0, single letters at 64.., letters with </w> at 320..,
    then each merge result and its </w> form from 512 on."""
    vocab = {"!": 0}
    for i, ch in enumerate("abcdefghijklmnopqrstuvwxyz"):
        vocab[ch] = 64 + i
        vocab[ch + "</w>"] = 320 + i
    for k, merge in enumerate(MERGES):
        piece = merge.replace(" ", "").replace("</w>", "")
        vocab[piece] = 512 + 2 * k
        vocab[piece + "</w>"] = 513 + 2 * k
    return vocab


def bpe(word, ranks):
    """The same algorithm as src/SimpleBPETokenizer.cs Bpe()."""
    parts = list(word[:-1]) + [word[-1] + "</w>"]
    while len(parts) > 1:
        pairs = {parts[i] + " " + parts[i + 1] for i in range(len(parts) - 1)}
        known = [p for p in pairs if p in ranks]
        if not known:
            break
        first, second = min(known, key=lambda p: ranks[p]).split(" ")
        merged, i = [], 0
        while i < len(parts):
            if i < len(parts) - 1 and parts[i] == first and parts[i + 1] == second:
                merged.append(first + second)
                i += 2
            else:
                merged.append(parts[i])
                i += 1
        parts = merged
    return parts


def encode(text, vocab, ranks):
    """The same as SimpleBPETokenizer.Encode(text, 32) for plain lower-case words."""
    ids = [START]
    for word in text.lower().split():
        for tok in bpe(word, ranks):
            if tok in vocab:
                ids.append(vocab[tok])
    ids.append(END)
    return (ids + [0] * SEQ)[:SEQ]


def const(name, array):
    return numpy_helper.from_array(np.asarray(array), name)


def save(graph, file_name, doc):
    model = helper.make_model(graph, producer_name="make_models.py",
                              opset_imports=[helper.make_opsetid("", OPSET)])
    model.ir_version = 8
    model.doc_string = doc
    onnx.checker.check_model(model, full_check=True)
    onnx.save(model, os.path.join(HERE, file_name))


def vision_encoder():
    n = helper.make_node
    nodes = [
        n("Slice", ["images", "c0", "c1", "ax1"], ["R"]),
        n("Slice", ["images", "c1", "c2", "ax1"], ["G"]),
        n("Slice", ["images", "c2", "c3", "ax1"], ["B"]),
        n("Max", ["G", "B"], ["maxGB"]), n("Sub", ["R", "maxGB"], ["redness"]),
        n("Max", ["R", "B"], ["maxRB"]), n("Sub", ["G", "maxRB"], ["greenness"]),
        n("Concat", ["redness", "greenness"], ["colour"], axis=1),
        n("AveragePool", ["colour"], ["fpn_feat_0"], kernel_shape=[7, 7], strides=[7, 7]),
        n("AveragePool", ["fpn_feat_0"], ["fpn_feat_1"], kernel_shape=[2, 2], strides=[2, 2]),
        n("AveragePool", ["fpn_feat_1"], ["fpn_feat_2"], kernel_shape=[2, 2], strides=[2, 2]),
        n("Identity", ["pos"], ["fpn_pos_2"]),
    ]
    grid = np.linspace(0.0, 1.0, 36, dtype=np.float32)
    pos = np.stack([np.tile(grid, (36, 1)), np.tile(grid[:, None], (1, 36))])[None]
    inits = [const("c0", np.array([0], np.int64)), const("c1", np.array([1], np.int64)),
             const("c2", np.array([2], np.int64)), const("c3", np.array([3], np.int64)),
             const("ax1", np.array([1], np.int64)), const("pos", pos.astype(np.float32))]
    f = TensorProto.FLOAT
    graph = helper.make_graph(
        nodes, "vision_encoder",
        [helper.make_tensor_value_info("images", f, [1, 3, 1008, 1008])],
        [helper.make_tensor_value_info("fpn_feat_0", f, [1, 2, FEAT_RES, FEAT_RES]),
         helper.make_tensor_value_info("fpn_feat_1", f, [1, 2, 72, 72]),
         helper.make_tensor_value_info("fpn_feat_2", f, [1, 2, 36, 36]),
         helper.make_tensor_value_info("fpn_pos_2", f, [1, 2, 36, 36])],
        inits)
    save(graph, "vision-encoder-fp16.onnx", "Stand-in SAM 3 vision encoder (float32): redness/greenness maps.")


def text_encoder(vocab):
    table = np.zeros((VOCAB_SIZE, DIM), np.float32)
    for token, idx in vocab.items():
        table[idx, 1] = 1.0
    table[vocab["red</w>"], 0] = 1.0
    n = helper.make_node
    nodes = [
        n("Gather", ["embedding", "input_ids"], ["emb"], axis=0),
        n("Cast", ["attention_mask"], ["mask_f"], to=TensorProto.FLOAT),
        n("Unsqueeze", ["mask_f", "ax2"], ["mask_3d"]),
        n("Mul", ["emb", "mask_3d"], ["text_features"]),
        n("Identity", ["attention_mask"], ["text_mask"]),
    ]
    i64, f = TensorProto.INT64, TensorProto.FLOAT
    graph = helper.make_graph(
        nodes, "text_encoder",
        [helper.make_tensor_value_info("input_ids", i64, [1, SEQ]),
         helper.make_tensor_value_info("attention_mask", i64, [1, SEQ])],
        [helper.make_tensor_value_info("text_features", f, [1, SEQ, DIM]),
         helper.make_tensor_value_info("text_mask", i64, [1, SEQ])],
        [const("embedding", table), const("ax2", np.array([2], np.int64))])
    save(graph, "text-encoder-fp16.onnx", "Stand-in SAM 3 text encoder (float32): feature 0 = 'red'.")


def decoder():
    n = helper.make_node
    nodes = [
        # Prompt score s = clamp(sum of feature 0 over unmasked tokens, 0, 1).
        n("Cast", ["prompt_mask"], ["pm_f"], to=TensorProto.FLOAT),
        n("Unsqueeze", ["pm_f", "ax2"], ["pm_3d"]),
        n("Mul", ["prompt_features", "pm_3d"], ["pf"]),
        n("MatMul", ["pf", "w_red"], ["red_tok"]),            # 1x32x1
        n("ReduceSum", ["red_tok", "ax1"], ["red_sum"], keepdims=0),  # 1x1
        n("Clip", ["red_sum", "zero", "one"], ["s"]),
        n("Mul", ["s", "eight"], ["s8"]), n("Sub", ["s8", "four"], ["logit0"]),
        # The other FPN levels and positions count with weight 0, so that every input is used.
        n("ReduceMean", ["fpn_feat_1"], ["m1"], keepdims=0),
        n("ReduceMean", ["fpn_feat_2"], ["m2"], keepdims=0),
        n("ReduceMean", ["fpn_pos_2"], ["m3"], keepdims=0),
        n("Sum", ["m1", "m2", "m3"], ["msum"]), n("Mul", ["msum", "zero"], ["unused"]),
        n("Concat", ["logit0", "logit1", "logit_rest"], ["logits_raw"], axis=1),
        n("Add", ["logits_raw", "unused"], ["pred_logits"]),
        # Masks: instance 0 = 8*redness - 4, instance 1 = 8*greenness - 4, others -10.
        n("Resize", ["fpn_feat_0", "", "scales"], ["up"], mode="nearest",
          coordinate_transformation_mode="asymmetric", nearest_mode="floor"),
        n("Mul", ["up", "eight"], ["up8"]), n("Sub", ["up8", "four"], ["m01"]),
        n("Expand", ["minus_ten", "rest_shape"], ["m_rest"]),
        n("Concat", ["m01", "m_rest"], ["pred_masks"], axis=1),
    ]
    w_red = np.zeros((DIM, 1), np.float32)
    w_red[0, 0] = 1.0
    inits = [
        const("ax1", np.array([1], np.int64)), const("ax2", np.array([2], np.int64)),
        const("w_red", w_red),
        const("zero", np.array(0.0, np.float32)), const("one", np.array(1.0, np.float32)),
        const("four", np.array(4.0, np.float32)), const("eight", np.array(8.0, np.float32)),
        const("logit1", np.full((1, 1), -1.0, np.float32)),
        const("logit_rest", np.full((1, INSTANCES - 2), -6.0, np.float32)),
        const("scales", np.array([1.0, 1.0, MASK_RES / FEAT_RES, MASK_RES / FEAT_RES], np.float32)),
        const("minus_ten", np.full((1, 1, 1, 1), -10.0, np.float32)),
        const("rest_shape", np.array([1, INSTANCES - 2, MASK_RES, MASK_RES], np.int64)),
    ]
    f, i64 = TensorProto.FLOAT, TensorProto.INT64
    graph = helper.make_graph(
        nodes, "decoder",
        [helper.make_tensor_value_info("fpn_feat_0", f, [1, 2, FEAT_RES, FEAT_RES]),
         helper.make_tensor_value_info("fpn_feat_1", f, [1, 2, 72, 72]),
         helper.make_tensor_value_info("fpn_feat_2", f, [1, 2, 36, 36]),
         helper.make_tensor_value_info("fpn_pos_2", f, [1, 2, 36, 36]),
         helper.make_tensor_value_info("prompt_features", f, [1, SEQ, DIM]),
         helper.make_tensor_value_info("prompt_mask", i64, [1, SEQ])],
        [helper.make_tensor_value_info("pred_masks", f, [1, INSTANCES, MASK_RES, MASK_RES]),
         helper.make_tensor_value_info("pred_logits", f, [1, INSTANCES])],
        inits)
    save(graph, "decoder-fp16.onnx", "Stand-in SAM 3 decoder (float32): instance 0 = red areas, 1 = green.")


def main():
    vocab = make_vocab()
    ranks = {m: i + 1 for i, m in enumerate(MERGES)}  # line index in merges.txt
    for word in WORDS:
        pieces = bpe(word, ranks)
        assert pieces == [word + "</w>"], (word, pieces)
    assert encode("red", vocab, ranks)[:3] == [START, vocab["red</w>"], END]
    assert max(vocab.values()) < START

    with open(os.path.join(HERE, "vocab.json"), "w", encoding="utf-8", newline="\n") as fh:
        json.dump(vocab, fh, indent=1)
        fh.write("\n")
    with open(os.path.join(HERE, "merges.txt"), "w", encoding="utf-8", newline="\n") as fh:
        fh.write("#version: 0.2 - tiny stand-in for CLIP's merges, see make_models.py\n")
        fh.write("\n".join(MERGES) + "\n")
    vision_encoder()
    text_encoder(vocab)
    decoder()
    for word in WORDS:
        print(f"{word!r}: ids {encode(word, vocab, ranks)[:3]}")


if __name__ == "__main__":
    main()
