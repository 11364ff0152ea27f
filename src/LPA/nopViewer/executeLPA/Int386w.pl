% executeLPA's VisiRule analyzer, loaded by the engine at start.
% A chart is a file of facts: box(Id, Type, X, Y, Width, Height, Text) and link(From, To).
% Each goal writes its answer to current output, items separated by the character of code 2.

:- dynamic box/7, link/2, file_path/1, path/1.

setfilepath(Dir) :-
    retractall(file_path(_)),
    assertz(file_path(Dir)).

load_model(File) :-
    retractall(box(_, _, _, _, _, _, _)),
    retractall(link(_, _)),
    init_path,
    setup_call_cleanup(open(File, read, Stream), load_facts(Stream), close(Stream)).

load_facts(Stream) :-
    read_term(Stream, Fact, []),
    (   Fact == end_of_file
    ->  true
    ;   assertz(Fact),
        load_facts(Stream)
    ).

items([Item|Items]) :-
    write(Item),
    forall(member(Next, Items), (put_code(2), write(Next))).

question(Type) :-
    memberchk(Type, [single_choice, multiple_choice, number_input, integer_input, name_input, set_input]).

% Fails when there is none, as when no model is loaded.
get_questions :-
    findall(Id, (box(Id, Type, _, _, _, _, _), question(Type)), Ids),
    items(Ids).

init_path :-
    retractall(path(_)).

% The i-th value answers the question named in the mapping's i-th place.
runagainstrow(Data, _Labels, Mapping, run) :-
    answers(Mapping, Data, Answers),
    box(Start, start, _, _, _, _, _),
    walk(Start, Answers, none, Path),
    !,
    last(Path, End),
    box(End, _, _, _, _, _, Text),
    write(Text),
    assertz(path(Path)).

answers([Question|Questions], [Value|Values], [Question-Value|Answers]) :-
    !,
    answers(Questions, Values, Answers).
answers(_, _, []).

walk(Box, Answers, Last, [Box|Path]) :-
    box(Box, Type, _, _, _, _, Text),
    step(Type, Box, Text, Answers, Last, Answer),
    (   Type == end
    ->  Path = []
    ;   link(Box, Next),
        walk(Next, Answers, Answer, Path)
    ).

step(Type, Box, _, Answers, _, Answer) :-
    question(Type),
    !,
    memberchk(Box-Value, Answers),
    Value \== '',
    answer(Type, Value, Answer).
step(expression, _, Text, _, Answer, Answer) :-
    !,
    condition(Text, Op, Value),
    (   is_list(Answer)
    ->  once((member(Item, Answer), holds(Op, Item, Value)))
    ;   holds(Op, Answer, Value)
    ).
step(code, _, Text, _, Answer, Answer) :-
    !,
    term_string(Goal, Text),
    call(Goal).
step(_, _, _, _, Answer, Answer).

answer(Type, Value, Number) :-
    memberchk(Type, [number_input, integer_input]),
    !,
    number_of(Value, Number).
answer(Type, Value, Items) :-
    memberchk(Type, [multiple_choice, set_input]),
    !,
    split_string(Value, ",", " ", Strings),
    maplist(atom_string, Items, Strings).
answer(_, Value, Value).

number_of(Value, Number) :-
    (   number(Value)
    ->  Number = Value
    ;   atom(Value),
        atom_number(Value, Number)
    ).

% "Op Value", or just "Value" for "= Value".
condition(Text, Op, Value) :-
    normalize_space(atom(Condition), Text),
    (   member(Op, ['\\=', '=<', '>=', '=', '<', '>']),
        atom_concat(Op, Rest, Condition)
    ->  normalize_space(atom(Value), Rest)
    ;   Op = (=),
        Value = Condition
    ).

holds(Op, Answer, Value) :-
    comparison(Op, Numeric, Textual),
    (   number_of(Answer, A),
        number_of(Value, B)
    ->  call(Numeric, A, B)
    ;   atom_string(Answer, A),
        atom_string(Value, B),
        call(Textual, A, B)
    ).

comparison(=, =:=, ==).
comparison('\\=', =\=, \==).
comparison(<, <, @<).
comparison(=<, =<, @=<).
comparison(>, >, @>).
comparison(>=, >=, @>=).

centre(Box, X, Y) :-
    box(Box, _, X0, Y0, Width, Height, _),
    X is X0 + Width // 2,
    Y is Y0 + Height // 2.

get_size :-
    aggregate_all(max(Right), (box(_, _, X, _, Width, _, _), Right is X + Width), MaxX),
    aggregate_all(max(Bottom), (box(_, _, _, Y, _, Height, _), Bottom is Y + Height), MaxY),
    items([MaxX, MaxY]).

get_path :-
    findall(Path, path(Path), Paths),
    length(Paths, Runs),
    list_to_set(Paths, Distinct),
    member(Path, Distinct),
    aggregate_all(count, path(Path), Count),
    Share is Count / float(Runs),
    findall(C, (member(Box, Path), centre(Box, X, Y), member(C, [X, Y])), Points),
    items([Share|Points]).

% From the centre of From to the centre of an elbow, or to where the line meets the border of any other box.
get_link :-
    link(From, To),
    centre(From, X1, Y1),
    centre(To, CX, CY),
    box(To, Type, _, _, Width, Height, _),
    (   Type == elbow
    ->  X2 = CX, Y2 = CY, Style = 0
    ;   DX is X1 - CX,
        DY is Y1 - CY,
        T is min(Width / max(2 * abs(DX), 1), Height / max(2 * abs(DY), 1)),
        X2 is round(CX + T * DX),
        Y2 is round(CY + T * DY),
        Style = 1
    ),
    items([X1, Y1, X2, Y2, Style]).

get_node :-
    box(_, Type, X, Y, Width, Height, Text),
    items([X, Y, Width, Height, Type, Text]).
