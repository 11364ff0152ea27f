% A small VisiRule chart: the erosion risk of a plot from its slope and its ground cover.
box(start, start, 10, 10, 120, 30, 'Erosion risk').
box(slope, number_input, 10, 70, 120, 30, 'Slope (%)?').
box(steep, expression, 10, 130, 120, 30, '>= 30').
box(bend, elbow, 205, 80, 10, 10, '').
box(gentle, expression, 150, 130, 120, 30, '< 30').
box(high, end, 10, 190, 120, 30, 'High risk').
box(cover, single_choice, 150, 190, 120, 30, 'Ground cover?').
box(forest, expression, 150, 250, 120, 30, 'forest').
box(other, expression, 290, 250, 120, 30, '\\= forest').
box(low, end, 150, 310, 120, 30, 'Low risk').
box(medium, end, 290, 310, 120, 30, 'Medium risk').
link(start, slope).
link(slope, steep).
link(slope, bend).
link(bend, gentle).
link(steep, high).
link(gentle, cover).
link(cover, forest).
link(cover, other).
link(forest, low).
link(other, medium).
